/*
 * Hosts the Xamarin.Forms app in a single portrait launcher activity. It sets up push
 * notifications so that tapping one that carries a "ccn" value opens pageMain for that value, and
 * it passes permission results to the permissions plugin. On any activity result it works out
 * which calendar event was just made: first by the highest event id, then by a FindCalendarEvent
 * search using the date and ccn stored in application properties. It then saves the event's
 * length, all-day flag and calendar name in those properties and in a tblCalendar row.
 * GetDateTimeMS gives the millisecond day bounds for that search.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Gms.Common;
using Android.Provider;
using Android;
using Java.Util;
using Plugin.Permissions;
using Plugin.FirebasePushNotification;

namespace PelroLin.Droid
{
    [Activity(Label = "E-SUD", Icon = "@drawable/ic_launcher", Theme = "@style/splashscreen",
            MainLauncher = true, ConfigurationChanges = (Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize), ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        const string TAG = "MainActivity";

        protected override void OnCreate(Bundle bundle)
        {

            // The manifest theme is the splash screen. Switching to MainTheme before base.OnCreate
            // makes the real theme apply to the window, so the splash shows only while the app
            // starts.
            SetTheme(Resource.Style.MainTheme);
            // The tab and toolbar layouts are set before the Forms set-up below, which inflates
            // them.
            global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;
            // Gives the static cViewCaseDoc._viewCaseDoc field the Android IViewCaseDoc
            // implementation before the app is loaded.
            cViewCaseDoc._viewCaseDoc = new cViewCaseDocService();

            // Window features can only be requested before content is added, so this must come
            // before LoadApplication.
            Window.RequestFeature(WindowFeatures.ActionBarOverlay);

            // Set before the Forms app loads so that plugins needing an activity get this one
            // during start-up; MainApplication's lifecycle callbacks keep it current after that.
            Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = this;

            base.OnCreate(bundle);

            Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());


            // Android 8.0 and later need a notification channel, so its id and name are set before
            // Initialize.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                Plugin.FirebasePushNotification.FirebasePushNotificationManager.DefaultNotificationChannelId = "FirebasePushNotificationChannel";
                Plugin.FirebasePushNotification.FirebasePushNotificationManager.DefaultNotificationChannelName = "General";
            }
            Plugin.FirebasePushNotification.FirebasePushNotificationManager.Initialize(this, false, true, true);
            // Opening a notification starts or returns to this activity.
            Plugin.FirebasePushNotification.FirebasePushNotificationManager.NotificationActivityType = typeof(MainActivity);

            CrossFirebasePushNotification.Current.OnNotificationReceived += (s, p) =>
            {
            };
            CrossFirebasePushNotification.Current.OnNotificationOpened += (s, p) =>
            {
                object sCCN;
                // Reads the case key from the payload; a notification without "ccn" leaves
                // navigation as it is.
                p.Data.TryGetValue("ccn", out sCCN);

                if (sCCN == null)
                    return;

                // The new page is pushed first and then the pages between it and the root are
                // removed; removing the page on screen would pop it and start the root page's
                // set-up again beside the new page's.
                App.nav.Navigation.PushAsync(new pageMain(sCCN.ToString(), true));
                // Walks from the entry below the top down to index 1, so only the root and the top
                // page remain; for a stack of root, A, B, new with Count 4, B goes at i = 2 and A
                // at i = 1.
                for (var i = App.nav.Navigation.NavigationStack.Count - 2; i > 0; i--)
                {
                    App.nav.Navigation.RemovePage(App.nav.Navigation.NavigationStack[i]);
                }
            };
            // Handles a notification that started the activity; it comes after the handlers above
            // are attached so the opened event can reach them.
            FirebasePushNotificationManager.ProcessIntent(this, Intent, true);
        }

        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);
            // A new intent to the running activity, such as one from a tapped notification, goes
            // to the plugin the same way as in OnCreate.
            FirebasePushNotificationManager.ProcessIntent(this, intent, true);
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Passing the result on lets the permissions plugin complete its pending requests.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Returns the id of the newest event whose title or description contains sCCn and which
        /// lies within dtEventDate's day from 00:01 to 23:59 local time, or -1 when none matches.
        /// </summary>
        public long FindCalendarEvent(string sCCn, DateTime dtEventDate)
        {
            string[] ProjectionCalendar = new string[] { "_id" };

            var cr = Android.App.Application.Context.ContentResolver;
            // The text match uses selection arguments, while the day bounds go in as millisecond
            // numbers from GetDateTimeMS.
            var sEventSelectString = " ( (title like ?) or (description like ?) ) AND ((dtstart >= "
                        + GetDateTimeMS(dtEventDate.Year, dtEventDate.Month, dtEventDate.Day, 0, 1)
                        + ") AND (dtend <= "
                        + GetDateTimeMS(dtEventDate.Year, dtEventDate.Month, dtEventDate.Day, 23, 59)
                        + "))";
            // With sCCn "123" the pattern is "%123%", which matches that text anywhere in the
            // title or description.
            var sLikeArg = "%" + sCCn + "%";
            // Sorting by _id descending puts the most recently numbered match first, and only that
            // row is read.
            var cursorEvent = cr.Query(CalendarContract.Events.ContentUri, ProjectionCalendar, sEventSelectString, new string[] { sLikeArg, sLikeArg }, "_id DESC");
            if (cursorEvent.MoveToFirst())
            {
                long lId = cursorEvent.GetLong(cursorEvent.GetColumnIndex("_id"));
                cursorEvent.Close();
                return lId;
            }
            else
            {
                cursorEvent.Close();
                return -1;
            }
        }


        /// <summary>
        /// The date and case key in _lAndroidCalDate and _lAndroidCalCcn must already be stored
        /// when the id check fails, because they are read without a key check.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            // The highest event id is the first candidate; a result of Ok replaces it with the
            // expected id outright.
            long event_id = GetLastEventId(Android.App.Application.Context.ContentResolver);

            if (resultCode == Result.Ok)
            {
                event_id = cConstants._lAndroidCalExpectedId;
            }
            // The event counts as found only when the candidate equals
            // cConstants._lAndroidCalExpectedId.
            var bFoundId = event_id == cConstants._lAndroidCalExpectedId;

            //--new version of Android 9-10 cant retrive LastEventID via ContentResolver because its size is now to long long. Bug in implementation?
            //--As an alternative, we can search for event within the timeframe of the event
            bFoundId = event_id == cConstants._lAndroidCalExpectedId;
            if (bFoundId == false)
            {
                // Falls back to a text and date search using the values stored in application
                // properties.
                DateTime dtEventDate = (System.DateTime)Xamarin.Forms.Application.Current.Properties["_lAndroidCalDate"];
                string sCCn = ((string)Xamarin.Forms.Application.Current.Properties["_lAndroidCalCcn"]);
                var lRetVal = FindCalendarEvent(sCCn, dtEventDate);
                if (lRetVal != -1)
                {
                    event_id = lRetVal;
                    bFoundId = true;
                }
            }

            if (bFoundId)
            {
                var eventURI = CalendarContract.Events.ContentUri;
                string[] projection = new string[] {
                    "_id",
                    "dtstart",
                    "dtend",
                    "allDay",
                    "calendar_displayName"
                };

                CursorLoader cursorLoader = new CursorLoader(this,
                eventURI, projection,
                            string.Format("_id={0}", event_id), null, "dtstart ASC");
                // LoadInBackground runs the query on the current thread and returns the cursor
                // directly.
                var cursor = (ICursor)cursorLoader.LoadInBackground();
                if (cursor.Count > 0)
                {
                    cursor.MoveToFirst();
                    // Columns are read by position, so this order must match the projection.
                    string eventId = cursor.GetString(0);
                    string dtstart = cursor.GetString(1);
                    string dtend = cursor.GetString(2);
                    string allDay = cursor.GetString(3);
                    string calendarDisplayName = cursor.GetString(4);

                    long dtstartVal = 0;
                    long dtendVal = 0;
                    // Both times are in milliseconds, so a start of 0 and an end of 5400000 give
                    // 90 minutes; when either fails to parse, Calendar_EventLenMin keeps its
                    // earlier value.
                    if (long.TryParse(dtstart, out dtstartVal) && long.TryParse(dtend, out dtendVal))
                    {
                        int EventLenMin = (int)((dtendVal - dtstartVal) / 60000);
                        Xamarin.Forms.Application.Current.Properties["Calendar_EventLenMin"] = EventLenMin;
                    }


                    // An allDay value of "1" marks an all-day event; any other value stores false.
                    Xamarin.Forms.Application.Current.Properties["Calendar_AllDay"] = allDay.Equals("1");
                    Xamarin.Forms.Application.Current.Properties["Calendar_CalendarName"] = calendarDisplayName;

                    // Records the link between the calendar event id and cConstants._sAndCalKey;
                    // the insert is started without waiting for it to finish.
                    var db = Xamarin.Forms.DependencyService.Get<ISQLiteDb>().GetConnection();
                    cConstants.tblCalendar _tblCalendar = new cConstants.tblCalendar();
                    _tblCalendar.calendar_event_id = event_id.ToString();
                    _tblCalendar.cms_event_id = cConstants._sAndCalKey;
                    db.InsertAsync(_tblCalendar).ConfigureAwait(false);

                    
                }
                // The cursor is closed whether or not it returned a row.
                cursor.Close();
            }
        }
        long GetLastEventId(Android.Content.ContentResolver cr)
        {
            // Asks the provider for the highest _id across all events.
            string[] projection = new string[] { "MAX(_id) as max_id" };
            var cursor = cr.Query(CalendarContract.Events.ContentUri, projection, null, null, "");
            cursor.MoveToFirst();
            // If there is an event, it's id will be in the first column, otherwise it will skip this and return 0.
            long lMaxId = cursor.GetLong(cursor.GetColumnIndex("max_id"));
            cursor.Close();
            return lMaxId;
        }

        /// <summary>
        /// Builds local-time milliseconds for a given minute of a day; it starts from the current
        /// time and overwrites every field down to the millisecond.
        /// </summary>
        private long GetDateTimeMS(int yr, int month, int day, int hr, int min)
        {
            Calendar c = Calendar.GetInstance(Java.Util.TimeZone.Default);

            c.Set(CalendarField.Date, day);
            c.Set(CalendarField.HourOfDay, hr);
            c.Set(CalendarField.Minute, min);
            // Java Calendar months start at zero, so month 3 becomes field value 2.
            c.Set(CalendarField.Month, month - 1);
            c.Set(CalendarField.Year, yr);
            // Seconds and milliseconds would otherwise keep the values from the current time.
            c.Set(CalendarField.Second, 0);
            c.Set(CalendarField.Millisecond, 0);

            return c.TimeInMillis;
        }


        /// <summary>
        /// Returns true only when Google Play services report Success. A resolvable error only
        /// fetches its message, while any other error finishes the activity; both cases return
        /// false.
        /// </summary>
        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                {
                    var str = GoogleApiAvailability.Instance.GetErrorString(resultCode);

                }
                else
                {
                    this.Finish();
                }
                return false;
            }
            return true;
        }



        private bool isApplicationInTheBackground()
        {
            var myProcess = new ActivityManager.RunningAppProcessInfo();
            // Fills in the memory state of this process; any importance other than Foreground,
            // such as Visible or Service, counts as background.
            ActivityManager.GetMyMemoryState(myProcess);
            return myProcess.Importance != Importance.Foreground;
        }
    }
}
