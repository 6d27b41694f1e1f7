// Stand-in for Mono.Android's Android.App, Android.OS, Android.Runtime, Android.Util, Android.Resource and
// Java.Lang / Java.IO / Java.Interop, plus Play Services (Android.Gms.Common, Android.Gms.Iid) and
// Firebase.Iid. The phone (stubs/Device) drives the life cycle through the Perform*/Dispatch* members.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Stubs;

namespace Android
{
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcDelete = 17301564;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1 }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.OS
{
    public enum BuildVersionCodes { N = 24, O = 26, P = 28 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always reports API 28 (P) in this stub, whereas Android reports the running device's
            /// API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public int Size() => Values.Count;
    }

    /// <summary>The phone's shared storage lives in its storage folder.</summary>
    public static class Environment
    {
        public const string DirectoryDownloads = "Downloads";

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(PhoneHost.StorageDir);

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(ExternalStorageDirectory, type);
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// Writes through System.Diagnostics.Debug and returns 0 in this stub; Android's Log
        /// returns the number of bytes written.
        /// </summary>
        public static int Debug(string tag, string msg) { System.Diagnostics.Debug.WriteLine(tag + ": " + msg); return 0; }
        public static int Info(string tag, string msg) { System.Diagnostics.Debug.WriteLine(tag + ": " + msg); return 0; }
    }
}

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    public enum Importance { Foreground = 100, Background = 400 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public string[] Actions { get; }
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
    }

    public class Application : Context
    {
        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }

        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        /// <summary>The running application.</summary>
        public static Context Context { get; private set; }

        public Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
            Context = this;
        }

        public override Context ApplicationContext => this;

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Add(callback);
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Remove(callback);

        /// <summary>
        /// Only the created, started and resumed callbacks are dispatched in this stub; the paused,
        /// stopped, save-state and destroyed callbacks never run, unlike on Android.
        /// </summary>
        internal void DispatchActivityCreated(Activity activity, Bundle state) => callbacks.ToList().ForEach(c => c.OnActivityCreated(activity, state));
        internal void DispatchActivityStarted(Activity activity) => callbacks.ToList().ForEach(c => c.OnActivityStarted(activity));
        internal void DispatchActivityResumed(Activity activity) => callbacks.ToList().ForEach(c => c.OnActivityResumed(activity));
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; } = new Intent(Intent.ActionMain);
        public Android.Views.Window Window { get; } = new Android.Views.Window();
        /// <summary>The root of the activity's views.</summary>
        public Android.Views.ViewGroup ContentView { get; } = new Android.Views.ViewGroup();
        public int ThemeResId { get; private set; }
        public bool IsFinishing { get; private set; }

        /// <summary>
        /// Only records the id here; Android also applies the theme to the activity.
        /// </summary>
        public void SetTheme(int resId) => ThemeResId = resId;
        public void Finish() => IsFinishing = true;

        public T FindViewById<T>(int id) where T : Android.Views.View => ContentView.FindViewById<T>(id);

        Application App => (Application)Application.Context;

        protected virtual void OnCreate(Bundle savedInstanceState) => App.DispatchActivityCreated(this, savedInstanceState);
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }

        /// <summary>The started activity is shown by the phone later; its result comes back through OnActivityResult.</summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent.ResolveActivity(PackageManager) == null)
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            PhoneHost.OpenEditor(this, intent, requestCode);
        }

        /// <summary>The phone answers later, on the main loop.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // One phone-wide flag grants or denies every requested permission and shows no dialog,
            // unlike Android, which asks about each permission.
            bool grant = PhoneHost.GrantPermissions;
            foreach (var p in permissions)
                PhoneHost.SetPermission(p, grant);
            var answer = grant ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
            PhoneHost.Post(() => OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => answer).ToArray()));
        }

        // What the system does to a running activity.
        public void PerformCreate(Bundle state) => OnCreate(state);
        public void PerformStart() => App.DispatchActivityStarted(this);
        public void PerformResume() => App.DispatchActivityResumed(this);
        public void PerformNewIntent(Intent intent) { Intent = intent; OnNewIntent(intent); }
        public void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public abstract class Service : Context { }

    public abstract class IntentService : Service
    {
        public IntentService(string name) { }
        protected abstract void OnHandleIntent(Intent intent);
    }

    public class ActivityManager : Java.Lang.Object
    {
        public class MemoryInfo : Java.Lang.Object
        {
            public long AvailMem { get; set; }
        }

        public class RunningAppProcessInfo : Java.Lang.Object
        {
            public Importance Importance { get; set; }
        }

        /// <summary>The machine's available memory (MemAvailable in /proc/meminfo).</summary>
        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            long kb = 0;
            try
            {
                var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemAvailable:"));
                if (line != null)
                    kb = long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
            }
            catch (IOException) { }
            outInfo.AvailMem = kb > 0 ? kb * 1024 : GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        }

        /// <summary>
        /// Always reports Foreground in this stub; Android reports the process's current
        /// importance.
        /// </summary>
        public static void GetMyMemoryState(RunningAppProcessInfo outState) => outState.Importance = Importance.Foreground;
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty here; Mono.Android's Java.Lang.Object releases its Java peer reference on dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Java.Interop
{
    /// <summary>Present so that `using Java.Interop;` compiles; the app calls nothing in it.</summary>
    static class JavaInteropNamespace { }
}

namespace Android.Appwidget
{
    /// <summary>Present so that `using Android.Appwidget;` compiles; the app calls nothing in it.</summary>
    static class AppwidgetNamespace { }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string path;

        public File(string path) { this.path = path; }
        public File(File parent, string child) { path = System.IO.Path.Combine(parent.path, child); }

        public string AbsolutePath => System.IO.Path.GetFullPath(path);
        public bool Exists() => Directory.Exists(path) || System.IO.File.Exists(path);

        public bool Mkdirs()
        {
            if (Exists())
                return false;
            // Directory.CreateDirectory throws on failure here, where Java's mkdirs returns false.
            Directory.CreateDirectory(path);
            return true;
        }

        public override string ToString() => path;
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
        /// <summary>
        /// Always returns Success and ignores the context, unlike the real call, which checks the
        /// device's Play Services.
        /// </summary>
        public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
        public bool IsUserResolvableError(int errorCode) => false;
        /// <summary>
        /// Gives "SUCCESS" for any code, whereas the real call names the given error.
        /// </summary>
        public string GetErrorString(int errorCode) => "SUCCESS";
    }
}

namespace Android.Gms.Iid
{
    public class InstanceID : Java.Lang.Object
    {
        public static InstanceID GetInstance(Context context) => new InstanceID();
        /// <summary>
        /// Ignores its three arguments and returns the phone's Firebase token; the real call
        /// requests a token for the given sender and scope.
        /// </summary>
        public string GetToken(string authorizedEntity, string scope, Bundle extras) => Firebase.Iid.FirebaseInstanceId.Instance.Token;
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();
        public string Token => PhoneHost.PushToken;
    }

    public class FirebaseInstanceIdService : Android.App.Service
    {
        public virtual void OnTokenRefresh() { }
    }
}
