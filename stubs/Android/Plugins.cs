// Stand-in for the plugins the app calls: Plugin.Connectivity, Plugin.DeviceInfo, Plugin.Permissions,
// Plugin.CurrentActivity, Plugin.FirebasePushNotification and PCLStorage. State comes from the phone
// (Android.Stubs.PhoneHost).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Stubs;

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        bool IsConnected { get; }
    }
}

namespace Plugin.Connectivity
{
    using Plugin.Connectivity.Abstractions;

    public static class CrossConnectivity
    {
        class PhoneConnectivity : IConnectivity
        {
            public bool IsConnected => PhoneHost.Connected;
        }

        public static IConnectivity Current { get; } = new PhoneConnectivity();
    }
}

namespace Plugin.DeviceInfo
{
    public class DeviceInfoImplementation
    {
        /// <summary>
        /// This stub returns fixed values, whereas the plugin reads the model and OS release from
        /// Android's Build.
        /// </summary>
        public string Model => "PhoneStandIn";
        public string Version => "9";
    }

    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }
}

namespace Plugin.CurrentActivity
{
    public class CurrentActivityImplementation
    {
        public Android.App.Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
    }
}

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Unknown, Calendar, Storage }

    public enum PermissionStatus { Denied, Disabled, Granted, Restricted, Unknown }

    public interface IPermissions
    {
        Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);
        Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission);
        Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
    }
}

namespace Plugin.Permissions
{
    using Plugin.Permissions.Abstractions;

    /// <summary>
    /// Asks the current activity for the Android permissions of each group; the answer arrives
    /// through the activity's OnRequestPermissionsResult, which passes it on here.
    /// </summary>
    public class PermissionsImplementation : IPermissions
    {
        const int RequestCode = 25;
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        TaskCompletionSource<Dictionary<Permission, PermissionStatus>> pending;
        Permission[] pendingAsked;

        static string[] AndroidNames(Permission p)
        {
            switch (p)
            {
                case Permission.Calendar: return new[] { "android.permission.READ_CALENDAR", "android.permission.WRITE_CALENDAR" };
                case Permission.Storage: return new[] { "android.permission.READ_EXTERNAL_STORAGE", "android.permission.WRITE_EXTERNAL_STORAGE" };
                default: return new string[0];
            }
        }

        /// <summary>Unknown until the user was asked, then what the user answered.</summary>
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            // In this stub a permission never asked gives Unknown, whereas the plugin checks with
            // Android whether each permission is held and reports Denied for one not granted.
            var answers = AndroidNames(permission).Select(PhoneHost.Permission).ToList();
            var status = answers.Any(a => a == null) ? PermissionStatus.Unknown
                : answers.All(a => a == true) ? PermissionStatus.Granted : PermissionStatus.Denied;
            return Task.FromResult(status);
        }

        /// <summary>
        /// This stub answers true whenever the group is denied, whereas the plugin asks Android's
        /// ShouldShowRequestPermissionRationale.
        /// </summary>
        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission) =>
            Task.FromResult(CheckPermissionStatusAsync(permission).Result == PermissionStatus.Denied);

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var toAsk = permissions.Where(p => CheckPermissionStatusAsync(p).Result != PermissionStatus.Granted).ToArray();
            if (toAsk.Length == 0)
                return Task.FromResult(permissions.ToDictionary(p => p, p => PermissionStatus.Granted));
            if (pending != null)
                return pending.Task;

            pending = new TaskCompletionSource<Dictionary<Permission, PermissionStatus>>();
            pendingAsked = toAsk;
            foreach (var p in toAsk)
                PhoneHost.Event($"PERMISSION {p} asked");
            var task = pending.Task;
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity
                .RequestPermissions(toAsk.SelectMany(AndroidNames).ToArray(), RequestCode);
            return task;
        }

        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            if (requestCode != RequestCode || pending == null)
                return;
            var result = new Dictionary<Permission, PermissionStatus>();
            foreach (var p in pendingAsked)
            {
                var names = AndroidNames(p);
                bool granted = true;
                for (int i = 0; i < permissions.Length; i++)
                    if (names.Contains(permissions[i]) && grantResults[i] != Android.Content.PM.Permission.Granted)
                        granted = false;
                result[p] = granted ? PermissionStatus.Granted : PermissionStatus.Denied;
            }
            var done = pending;
            pending = null;
            done.SetResult(result);
        }
    }

    public static class CrossPermissions
    {
        public static IPermissions Current => PermissionsImplementation.Current;
    }
}

namespace Plugin.FirebasePushNotification
{
    public class FirebasePushNotificationDataEventArgs : EventArgs
    {
        public IDictionary<string, object> Data { get; }
        public FirebasePushNotificationDataEventArgs(IDictionary<string, object> data) { Data = data; }
    }

    public class FirebasePushNotificationResponseEventArgs : EventArgs
    {
        public IDictionary<string, object> Data { get; }
        public FirebasePushNotificationResponseEventArgs(IDictionary<string, object> data) { Data = data; }
    }

    public interface IFirebasePushNotification
    {
        string Token { get; }
        event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;
        event EventHandler<FirebasePushNotificationResponseEventArgs> OnNotificationOpened;
    }

    class PushNotificationImplementation : IFirebasePushNotification
    {
        public string Token => Firebase.Iid.FirebaseInstanceId.Instance.Token;
#pragma warning disable CS0067 // no data messages arrive on the phone
        public event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;
#pragma warning restore CS0067
        public event EventHandler<FirebasePushNotificationResponseEventArgs> OnNotificationOpened;

        internal void Opened(IDictionary<string, object> data) =>
            OnNotificationOpened?.Invoke(this, new FirebasePushNotificationResponseEventArgs(data));
    }

    public static class CrossFirebasePushNotification
    {
        internal static readonly PushNotificationImplementation Instance = new PushNotificationImplementation();
        public static IFirebasePushNotification Current => Instance;
    }

    public static class FirebasePushNotificationManager
    {
        public static string DefaultNotificationChannelId { get; set; } = "FirebasePushNotificationChannel";
        public static string DefaultNotificationChannelName { get; set; } = "General";
        public static Type NotificationActivityType { get; set; }

        /// <summary>
        /// This stub does nothing here, whereas the plugin creates the default notification channel
        /// and registers for a token.
        /// </summary>
        public static void Initialize(Android.Content.Context context, bool resetToken, bool createDefaultNotificationChannel = true, bool autoRegistration = true)
        {
        }

        /// <summary>A tapped notification arrives as an intent whose extras are its data.</summary>
        public static void ProcessIntent(Android.App.Activity activity, Android.Content.Intent intent, bool enableDelayedResponse = true)
        {
            var extras = intent?.Extras;
            if (extras == null || extras.Size() == 0)
                return;
            CrossFirebasePushNotification.Instance.Opened(new Dictionary<string, object>(extras.Values));
        }
    }
}

namespace PCLStorage
{
    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task DeleteAsync(CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IFileSystem
    {
        Task<IFile> GetFileFromPathAsync(string path, CancellationToken cancellationToken = default(CancellationToken));
    }

    class LocalFile : IFile
    {
        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }
        public LocalFile(string path) { Path = path; }

        public Task DeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            File.Delete(Path);
            return Task.CompletedTask;
        }
    }

    class LocalFileSystem : IFileSystem
    {
        public Task<IFile> GetFileFromPathAsync(string path, CancellationToken cancellationToken = default(CancellationToken)) =>
            Task.FromResult(File.Exists(path) ? (IFile)new LocalFile(path) : null);
    }

    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new LocalFileSystem();
    }
}
