// Stand-in for Mono.Android's Android.Content, Android.Content.PM, Android.Net and Android.Webkit:
// Context, Intent, ContentResolver, PackageManager (reads the head's AndroidManifest.xml), Uri,
// FileProvider and MimeTypeMap. What an intent starts is handed to the phone (Android.Stubs.PhoneHost).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Stubs;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";

        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();
        public virtual PM.PackageManager PackageManager { get; } = new PM.PackageManager();
        public virtual string PackageName => PackageManager.ManifestPackage;
        public virtual Context ApplicationContext => Android.App.Application.Context;
        public virtual Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();

        /// <summary>
        /// Only "activity" gives a service here; any other name gives null, unlike Android.
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name) =>
            name == ActivityService ? new Android.App.ActivityManager() : null;

        /// <summary>
        /// Empty in this stub; Android grants the package access to the uri.
        /// </summary>
        public virtual void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags)
        {
        }

        /// <summary>Hands the intent to the phone, which shows the started activity after the call returns.</summary>
        public virtual void StartActivity(Intent intent)
        {
            if (intent.ResolveActivity(PackageManager) == null)
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            // Nothing is started here: the phone only gets a line naming the calendar event, the
            // viewed file or the intent.
            string line;
            if (intent.Action == Intent.ActionView && intent.Data != null && intent.Data.ToString().StartsWith(Android.Provider.CalendarContract.Events.ContentUri + "/"))
                line = "CALENDAR VIEW " + intent.Data.LastPathSegment;
            else if (intent.Action == Intent.ActionView && intent.Type == PM.PackageManager.ViewerMime)
                line = $"VIEWER {intent.Data?.FilePath ?? intent.Data?.ToString()} {intent.Type}";
            else
                line = "ACTIVITY " + intent;
            PhoneHost.Event(line);
        }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        GrantWriteUriPermission = 2,
    }

    public class ComponentName : Java.Lang.Object
    {
        public string PackageName { get; }
        public string ClassName { get; }
        public ComponentName(string packageName, string className) { PackageName = packageName; ClassName = className; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionEdit = "android.intent.action.EDIT";
        public const string ActionMain = "android.intent.action.MAIN";

        public string Action { get; set; }
        public string Type { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public ActivityFlags Flags { get; private set; }
        /// <summary>Null until something is put, as on Android.</summary>
        public Android.OS.Bundle Extras { get; private set; }

        public Intent() { }
        public Intent(string action) { Action = action; }

        Intent Put(string name, object value)
        {
            if (Extras == null)
                Extras = new Android.OS.Bundle();
            Extras.Values[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, Java.Lang.Object value) => Put(name, value);

        public Intent SetType(string type) { Type = type; Data = null; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }

        public ComponentName ResolveActivity(PM.PackageManager pm) => pm.Resolve(this);

        public override string ToString() => $"Intent {{ act={Action} dat={Data} typ={Type} }}";
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>Runs the query on the phone's calendar provider.</summary>
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
            Android.Provider.CalendarProvider.Query(uri, projection, selection, selectionArgs, sortOrder);
    }

    public static class ContentUris
    {
        public static Android.Net.Uri WithAppendedId(Android.Net.Uri contentUri, long id) =>
            Android.Net.Uri.Parse(contentUri + "/" + id);
    }

    public class CursorLoader : Java.Lang.Object
    {
        readonly Android.Net.Uri uri;
        readonly string[] projection, selectionArgs;
        readonly string selection, sortOrder;

        public CursorLoader(Context context, Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            this.uri = uri; this.projection = projection; this.selection = selection;
            this.selectionArgs = selectionArgs; this.sortOrder = sortOrder;
        }

        public Java.Lang.Object LoadInBackground() =>
            (Java.Lang.Object)Android.Provider.CalendarProvider.Query(uri, projection, selection, selectionArgs, sortOrder);
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    public enum ScreenOrientation { Portrait = 1 }

    [Flags]
    public enum PackageInfoFlags { MatchDefaultOnly = 65536 }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class ActivityInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
        public ActivityInfo ActivityInfo { get; set; }
    }

    /// <summary>
    /// Knows the app (from the head's AndroidManifest.xml, next to the head's assembly), the phone's
    /// calendar app and its PDF viewer; nothing else is installed.
    /// </summary>
    public class PackageManager : Java.Lang.Object
    {
        internal const string ViewerMime = "application/pdf";
        internal const string ViewerPackage = "com.phone.pdfviewer";
        const string CalendarPackage = "com.android.calendar";

        static XElement manifest;

        static XElement Manifest
        {
            get
            {
                if (manifest == null)
                {
                    var head = Android.App.Application.Context.GetType().Assembly;
                    manifest = XDocument.Load(Path.Combine(Path.GetDirectoryName(head.Location), "AndroidManifest.xml")).Root;
                }
                return manifest;
            }
        }

        static string AndroidAttribute(string name) =>
            (string)Manifest.Attribute(XName.Get(name, "http://schemas.android.com/apk/res/android"));

        internal string ManifestPackage => (string)Manifest.Attribute("package");

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // Thrown as a plain Exception here, where Android throws
            // PackageManager.NameNotFoundException; the flags are ignored.
            if (packageName != ManifestPackage)
                throw new Exception("NameNotFoundException: " + packageName);
            return new PackageInfo { VersionName = AndroidAttribute("versionName"), VersionCode = int.Parse(AndroidAttribute("versionCode")) };
        }

        public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
        {
            var list = new List<ResolveInfo>();
            // Lists only the PDF viewer, for VIEW with no type or the PDF type, even though
            // Resolve also finds the calendar app; Android lists every matching activity.
            if (intent.Action == Intent.ActionView && (intent.Type == null || intent.Type == ViewerMime))
                list.Add(new ResolveInfo { ActivityInfo = new ActivityInfo { PackageName = ViewerPackage } });
            return list;
        }

        internal ComponentName Resolve(Intent intent)
        {
            if (intent.Action == Intent.ActionView && intent.Type == ViewerMime)
                return new ComponentName(ViewerPackage, ViewerPackage + ".ViewerActivity");
            if (intent.Type == "vnd.android.cursor.item/event" || (intent.Data?.ToString().StartsWith("content://com.android.calendar/") ?? false))
                return new ComponentName(CalendarPackage, CalendarPackage + ".EventActivity");
            return null;
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        /// <summary>The file behind a file: or FileProvider uri.</summary>
        internal string FilePath { get; private set; }

        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file) { FilePath = file.ToString() };
        internal static Uri ForFile(string text, string path) => new Uri(text) { FilePath = path };

        /// <summary>
        /// Splits the whole text, so a query stays in the segment ("…/events/5?x=1" gives "5?x=1"),
        /// whereas Android's Uri returns "5".
        /// </summary>
        public string LastPathSegment => text.TrimEnd('/').Split('/').Last();
        public override string ToString() => text;
    }
}

namespace Android.Support.V4.Content
{
    public class FileProvider : Java.Lang.Object
    {
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.ForFile("content://" + authority + "/files/" + Path.GetFileName(file.ToString()), file.ToString());
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        /// <summary>
        /// Knows only these six extensions, and any other gives null, while Android's map holds
        /// many more.
        /// </summary>
        static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            { "pdf", "application/pdf" },
            { "doc", "application/msword" },
            { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { "txt", "text/plain" },
            { "jpg", "image/jpeg" },
            { "png", "image/png" },
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetMimeTypeFromExtension(string extension)
        {
            string type;
            return extension != null && types.TryGetValue(extension.ToLowerInvariant(), out type) ? type : null;
        }

        /// <summary>As Android: the extension of the last path segment, "" when the name holds other characters.</summary>
        public static string GetFileExtensionFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return "";
            url = url.Split('#')[0].Split('?')[0];
            var name = url.Substring(url.LastIndexOf('/') + 1);
            int dot = name.LastIndexOf('.');
            if (dot < 0 || !Regex.IsMatch(name, @"^[a-zA-Z_0-9\.\-\(\)\%]+$"))
                return "";
            return name.Substring(dot + 1);
        }
    }
}
