// Stand-in support (no Android counterpart): the phone's side of the Android stand-in. The stand-in
// phone (stubs/Device) sets these folders and switches, runs the main loop behind Post, and reads the
// events the stand-in reports (viewer started, calendar editor opened, permission asked).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Android.Stubs
{
    public static class PhoneHost
    {
        /// <summary>The phone folder; the app's private folder and the shared storage live under it.</summary>
        public static string PhoneDir = Path.GetFullPath("phone");
        public static string PrivateDir => Path.Combine(PhoneDir, "private");
        public static string StorageDir => Path.Combine(PhoneDir, "storage");
        public static string CalendarDbPath => Path.Combine(StorageDir, "calendar.db");

        /// <summary>Network state reported by CrossConnectivity.</summary>
        public static bool Connected = true;
        /// <summary>The phone's answer to the next permission requests.</summary>
        public static bool GrantPermissions = true;

        /// <summary>The Firebase token of this phone.</summary>
        public static string PushToken = "phone-push-token";

        static readonly object permissionsGate = new object();
        static Dictionary<string, bool> permissions;
        static string PermissionsFile => Path.Combine(PhoneDir, "permissions");

        /// <summary>What the user answered for an Android permission (kept in the phone folder); null when never asked.</summary>
        public static bool? Permission(string name)
        {
            lock (permissionsGate)
            {
                LoadPermissions();
                return permissions.TryGetValue(name, out var granted) ? granted : (bool?)null;
            }
        }

        internal static void SetPermission(string name, bool granted)
        {
            lock (permissionsGate)
            {
                LoadPermissions();
                permissions[name] = granted;
                File.WriteAllLines(PermissionsFile, permissions.Select(p => p.Key + "=" + (p.Value ? "granted" : "denied")));
            }
        }

        static void LoadPermissions()
        {
            if (permissions != null)
                return;
            permissions = new Dictionary<string, bool>();
            if (File.Exists(PermissionsFile))
                foreach (var line in File.ReadAllLines(PermissionsFile).Select(l => l.Split('=')).Where(l => l.Length == 2))
                    permissions[line[0]] = line[1] == "granted";
        }

        /// <summary>Runs work on the main loop later (set by the phone).</summary>
        public static Action<Action> Post = a => a();
        /// <summary>Reports one line to the phone's output.</summary>
        public static Action<string> Event = s => Console.WriteLine(s);

        /// <summary>The thread of the main loop.</summary>
        public static System.Threading.Thread MainThread;

        /// <summary>The calendar editor started for a result and not yet saved or cancelled.</summary>
        public static Android.Content.Intent PendingEditor { get; private set; }
        static Android.App.Activity editorCaller;
        static int editorRequest;

        internal static void OpenEditor(Android.App.Activity caller, Android.Content.Intent intent, int requestCode)
        {
            PendingEditor = intent;
            editorCaller = caller;
            editorRequest = requestCode;
            Event("CALENDAR EDIT " + DescribeEditor());
            Post(PhoneScreen.Covered);
        }

        public static string DescribeEditor()
        {
            var e = PendingEditor?.Extras?.Values;
            if (e == null)
                return "";
            string Text(string key) => e.TryGetValue(key, out var v) ? v?.ToString() : "";
            string Time(string key) => e.TryGetValue(key, out var v) && v is long ms
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";
            return $"title={Text("title")} description={Text("description")} begin={Time("beginTime")} end={Time("endTime")} location={Text("eventLocation")}";
        }

        /// <summary>The user saves the event in the editor: it goes into the calendar provider and the caller gets Ok.</summary>
        public static long SaveEditor()
        {
            var e = PendingEditor.Extras.Values;
            object v;
            var id = Android.Provider.CalendarProvider.InsertEvent(
                e.TryGetValue("title", out v) ? (string)v : "",
                e.TryGetValue("description", out v) ? (string)v : "",
                e.TryGetValue("beginTime", out v) ? (long)v : 0,
                e.TryGetValue("endTime", out v) ? (long)v : 0,
                e.TryGetValue("allDay", out v) && (bool)v,
                e.TryGetValue("eventLocation", out v) ? (string)v : "");
            CloseEditor(Android.App.Result.Ok);
            return id;
        }

        /// <summary>The user leaves the editor with back: the caller gets Canceled.</summary>
        public static void CloseEditor(Android.App.Result result)
        {
            var caller = editorCaller;
            PendingEditor = null;
            editorCaller = null;
            caller.PerformActivityResult(editorRequest, result, null);
            Post(PhoneScreen.Uncovered);
        }
    }
}
