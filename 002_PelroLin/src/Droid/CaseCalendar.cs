/*
 * Android implementation of ICaseCalendar that works with the device calendar through the calendar
 * content provider and calendar intents. Viewing an existing event goes by its row id in the
 * Events table. Creating an event first picks a target calendar from the app's saved settings,
 * then launches the system event editor with prefilled fields. Before returning, the create path
 * leaves state for later code: a lookup key and the predicted id of the new event in cConstants,
 * and the case number and start date in the persisted Application Properties.
 */
using System;
using Android.Content;
using Android.Database;
using Android.Net;
using Android.Provider;
using Android.Util;
using Xamarin.Forms;
using Java.Util;
using AppTimeZone = Java.Util.TimeZone;

using Application = Android.App.Application;
using PelroLin.Droid;
[assembly: Dependency(typeof(CaseCalendar))]


namespace PelroLin.Droid
{
    public class CaseCalendar : ICaseCalendar
    {
        /// <summary>
        /// Returns true only when the Events table has a row whose _id equals sEventId and whose
        /// deleted flag is 0; the cursor is closed on both return paths.
        /// </summary>
        public bool EventExist(string sEventId, string sExtEventId, string sCcn, System.DateTime dtDate)
        {
            string[] projection = new string[] { CalendarContract.Events.InterfaceConsts.Id };

            ICursor cur = Xamarin.Forms.Forms.Context.ContentResolver.Query(CalendarContract.Events.ContentUri, projection, " _id = ? and deleted = 0", new String[] { sEventId }, null);

            if (cur.MoveToFirst())
            {
                cur.Close();
                return true;
            }

            cur.Close();
            return false;
        }

        public int UpdateCalData(string sId, string sExtEventId, int nCalTableRowId,
            string sCcn, DateTime dtDate)
        {

            // Resets the expected new-event id to -1 before opening an existing event;
            // InsertNewCalData is the only method here that sets it to a real id.
            cConstants._lAndroidCalExpectedId = -1;
            long eventID;
            // If sId is not a valid integer, TryParse leaves eventID at 0 and the view intent
            // targets Events row 0.
            Int64.TryParse(sId, out eventID);

            // Appends the id to the Events content URI, so id 42 gives that URI with /42, and asks
            // the system to view it; the method returns 0 without waiting for the activity.
            Android.Net.Uri uri = ContentUris.WithAppendedId(CalendarContract.Events.ContentUri, eventID);
            Intent intent = new Intent(Intent.ActionView)
            .SetData(uri);
            Forms.Context.StartActivity(intent);

            return (0);
        }

        public int InsertNewCalData(string sCcn, string sText, DateTime dtStart, string sLocation, string sSecLine)
        {
            // Define array holding the calendar projection values
            string[] pCalendar = new string[]
                {
                    CalendarContract.Calendars.InterfaceConsts.Id,
                    CalendarContract.Calendars.InterfaceConsts.CalendarDisplayName,
                    CalendarContract.Calendars.InterfaceConsts.AccountName,
                    CalendarContract.Calendars.InterfaceConsts.IsPrimary
                };
            // Fetch a list of all calendars synced with the device, their display names and whether the
            // user has them selected for display.
            ICursor cur = new CursorLoader(Forms.Context, CalendarContract.Calendars.ContentUri, pCalendar, null, null, null).LoadInBackground() as ICursor;

            // nCalId is the calendar whose display name matches the saved Calendar_CalendarName
            // setting, nCalIdPrimary a primary calendar seen before any match; -1 means not found.
            int nCalId;
            int nCalIdPrimary;
            string sSyncCal = "";

            nCalId = nCalIdPrimary = -1;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Calendar_CalendarName"))
                sSyncCal = (string)Xamarin.Forms.Application.Current.Properties["Calendar_CalendarName"];

            if (cur.MoveToFirst())
            {
                do
                {
                    // Columns follow the order of pCalendar, so 0 is the id and 1 the display
                    // name; a name match ends the scan at once, and later calendars are never
                    // read.
                    if (string.Equals(cur.GetString(1), sSyncCal, StringComparison.InvariantCultureIgnoreCase))
                    {
                        nCalId = cur.GetInt(0);

                        break;
                    }
                    // Column 3 is the IsPrimary flag; if several primary calendars come before a
                    // match, the last of them wins.
                    if (cur.GetInt(3) == 1)
                    {
                        nCalIdPrimary = cur.GetInt(0);
                    }
                } while (cur.MoveToNext());
            }
            cur.Close();

            // Returns 1 when no calendar matched by name and none is primary; otherwise a missing
            // name match falls back to the primary calendar.
            if ((nCalId == -1) && (nCalIdPrimary == -1))
                return (1);
            else if (nCalId == -1)
                nCalId = nCalIdPrimary;


                // Define a new Intent to do the insert. Specify the ACTION and set the MIME type
                Intent intent = new Intent(Intent.ActionEdit);
                intent.SetType("vnd.android.cursor.item/event");
                // For example sCcn "A12" and sSecLine "Court" give the title "A12 - Court".
                intent.PutExtra("title", $"{sCcn} - {sSecLine}");
                intent.PutExtra("description", $"{sCcn}: {sText}");

                // The all-day flag comes from the Calendar_AllDay setting and defaults to false.
                if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Calendar_AllDay"))
                    intent.PutExtra("allDay", (bool)Xamarin.Forms.Application.Current.Properties["Calendar_AllDay"]);
                else
                    intent.PutExtra("allDay", false);

                intent.PutExtra("eventTimezone", AppTimeZone.Default);
                intent.PutExtra("eventEndTimezone", AppTimeZone.Default);

                // The start is passed as epoch milliseconds in the device's default time zone, cut
                // to the whole minute by GetDateTimeMS.
                intent.PutExtra
                    (
                        CalendarContract.ExtraEventBeginTime,
                       GetDateTimeMS(dtStart.Year, dtStart.Month, dtStart.Day, dtStart.Hour, dtStart.Minute)
                    );

            // The end is the start plus Calendar_EventLenMin minutes, e.g. 30 gives 1800 seconds,
            // or one hour when the setting is absent.
            DateTime dtEnd = dtStart;

            //add minutes
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("Calendar_EventLenMin"))
                dtEnd = dtEnd.AddSeconds(60 * (int)Xamarin.Forms.Application.Current.Properties["Calendar_EventLenMin"]);
            else
                dtEnd = dtEnd.AddSeconds(3600);
                

            intent.PutExtra(
                                    CalendarContract.ExtraEventEndTime,
                                    GetDateTimeMS(dtEnd.Year, dtEnd.Month, dtEnd.Day, dtEnd.Hour, dtEnd.Minute)
                                    );

                intent.PutExtra(
                                        CalendarContract.Events.InterfaceConsts.EventLocation,
                                        sLocation
                                    );

                // Builds a lookup key in shared static state: the case number up to its first '-',
                // trimmed, then " - " and the start time as dd.MM.yyyy. HH:mm:ss; "A12 - X" keeps
                // only "A12".
                cConstants._sAndCalKey = sCcn;

            int nPosIns = cConstants._sAndCalKey.IndexOf('-');

            if (nPosIns != -1)
                cConstants._sAndCalKey = cConstants._sAndCalKey.Substring(0, nPosIns).Trim();


            cConstants._sAndCalKey = $"{cConstants._sAndCalKey} - {dtStart.ToString("dd.MM.yyyy. HH:mm:ss")}";

                // Asks the editor to return a result; the activity is started with request code 0,
                // so the result comes back to the hosting activity.
                intent.PutExtra("android.intent.extra.RETURN_RESULT", true);

            ((Android.App.Activity)Forms.Context).StartActivityForResult(intent, 0);  // Make the request



            // Predicts the new event's id from the current highest _id, read right after the
            // launch, since StartActivityForResult returns without waiting for the user.
            cConstants._lAndroidCalExpectedId = GetNewEventId(Android.App.Application.Context.ContentResolver);

            // Case number and start date go into the persisted Properties, and SavePropertiesAsync
            // is started without awaiting so they are written to storage.
            Xamarin.Forms.Application.Current.Properties["_lAndroidCalCcn"] = sCcn;
            Xamarin.Forms.Application.Current.Properties["_lAndroidCalDate"] = dtStart;

            Xamarin.Forms.Application.Current.SavePropertiesAsync();

            // Returns 0 once the editor is launched, whether or not the user later saves the
            // event.
            return (0);
        }

        /// <summary>
        /// Converts wall-clock fields in the default time zone to epoch milliseconds with seconds
        /// and milliseconds zeroed; month is shifted because java.util.Calendar months start at 0,
        /// so 5 becomes 4.
        /// </summary>
        private long GetDateTimeMS(int yr, int month, int day, int hr, int min)
        {
            Calendar c = Calendar.GetInstance(AppTimeZone.Default);
            c.Set(CalendarField.DayOfMonth, day);
            c.Set(CalendarField.HourOfDay, hr);
            c.Set(CalendarField.Minute, min);
            c.Set(CalendarField.Month, month - 1);
            c.Set(CalendarField.Year, yr);
            c.Set(CalendarField.Second, 0);
            c.Set(CalendarField.Millisecond, 0);

            return (c.TimeInMillis);
        }


        /// <summary>
        /// Returns MAX(_id) + 1 over the Events table, e.g. a highest id of 57 gives 58.
        /// </summary>
        private Int64 GetNewEventId(ContentResolver cr)
        {
            // Columns to return.
            var columns = new String[] { "_id" };

            var cur = cr.Query(CalendarContract.Events.ContentUri, columns, null, null, "_id DESC");

            // Sort by id, and use the first one found.
            int nColumnIdx = cur.GetColumnIndex("_id");

            if (cur.MoveToFirst())
                cur.GetLong(nColumnIdx);
            cur.Close();

            var cur2 = cr.Query(CalendarContract.Events.ContentUri, new String[] { "MAX(_id) as max_id" }, null, null, "_id");

            cur2.MoveToFirst();

            nColumnIdx = cur2.GetColumnIndex("max_id");


            var lMaxId = cur2.GetLong(nColumnIdx);
            cur2.Close();
            return (lMaxId + 1);
        }
    }
}
