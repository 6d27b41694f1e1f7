// Stand-in for Mono.Android's Android.Provider (CalendarContract and the calendar provider behind it),
// Android.Database (ICursor) and Java.Util (Calendar, TimeZone). The provider keeps the tables Events and
// Calendars in a SQLite file in the phone's storage and runs the callers' own projections and selections.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Stubs;
using SQLite;
using SQLitePCL;

namespace Android.Database
{
    public interface ICursor
    {
        int Count { get; }
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        long GetLong(int columnIndex);
        void Close();
    }
}

namespace Android.Provider
{
    public static class CalendarContract
    {
        public const string ExtraEventBeginTime = "beginTime";
        public const string ExtraEventEndTime = "endTime";

        public static class Events
        {
            public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse("content://com.android.calendar/events");

            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string EventLocation = "eventLocation";
            }
        }

        public static class Calendars
        {
            public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse("content://com.android.calendar/calendars");

            public static class InterfaceConsts
            {
                public const string Id = "_id";
                public const string CalendarDisplayName = "calendar_displayName";
                public const string AccountName = "account_name";
                public const string IsPrimary = "isPrimary";
            }
        }
    }

    /// <summary>The phone's calendar provider.</summary>
    public static class CalendarProvider
    {
        public const string CalendarName = "Phone";

        static SQLiteConnection Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PhoneHost.CalendarDbPath));
            var db = new SQLiteConnection(PhoneHost.CalendarDbPath);
            db.Execute("CREATE TABLE IF NOT EXISTS Calendars (_id INTEGER PRIMARY KEY, calendar_displayName TEXT, account_name TEXT, isPrimary INTEGER)");
            db.Execute("CREATE TABLE IF NOT EXISTS Events (_id INTEGER PRIMARY KEY, calendar_id INTEGER, title TEXT, description TEXT, dtstart INTEGER, dtend INTEGER, allDay INTEGER DEFAULT 0, eventLocation TEXT, deleted INTEGER DEFAULT 0, calendar_displayName TEXT)");
            // Ensures a single calendar with id 1 on every open; the real provider lists the
            // calendars of the device's accounts.
            db.Execute("INSERT OR IGNORE INTO Calendars VALUES (1, ?, 'owner@phone', 1)", CalendarName);
            return db;
        }

        static string Table(Android.Net.Uri uri)
        {
            var s = uri.ToString();
            if (s.StartsWith(CalendarContract.Events.ContentUri.ToString()))
                return "Events";
            if (s.StartsWith(CalendarContract.Calendars.ContentUri.ToString()))
                return "Calendars";
            throw new ArgumentException("Unknown URI " + uri);
        }

        public static ProviderCursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var sql = $"SELECT {(projection == null ? "*" : string.Join(", ", projection))} FROM {Table(uri)}";
            if (!string.IsNullOrWhiteSpace(selection))
                sql += " WHERE " + selection;
            if (!string.IsNullOrWhiteSpace(sortOrder))
                sql += " ORDER BY " + sortOrder;

            using (var db = Open())
            {
                sqlite3_stmt stmt;
                if (raw.sqlite3_prepare_v2(db.Handle, sql, out stmt) != raw.SQLITE_OK)
                    throw new Exception("SQLiteException: " + raw.sqlite3_errmsg(db.Handle).utf8_to_string() + " while compiling: " + sql);
                try
                {
                    for (int i = 0; i < (selectionArgs?.Length ?? 0); i++)
                        raw.sqlite3_bind_text(stmt, i + 1, selectionArgs[i]);
                    int n = raw.sqlite3_column_count(stmt);
                    var columns = Enumerable.Range(0, n).Select(i => raw.sqlite3_column_name(stmt, i).utf8_to_string()).ToArray();
                    var rows = new List<string[]>();
                    while (raw.sqlite3_step(stmt) == raw.SQLITE_ROW)
                        rows.Add(Enumerable.Range(0, n).Select(i => raw.sqlite3_column_type(stmt, i) == raw.SQLITE_NULL ? null : raw.sqlite3_column_text(stmt, i).utf8_to_string()).ToArray());
                    return new ProviderCursor(columns, rows);
                }
                finally
                {
                    raw.sqlite3_finalize(stmt);
                }
            }
        }

        /// <summary>What the calendar editor stores when the user saves; returns the new event's id.</summary>
        public static long InsertEvent(string title, string description, long dtstart, long dtend, bool allDay, string location)
        {
            using (var db = Open())
            {
                db.Execute("INSERT INTO Events (calendar_id, title, description, dtstart, dtend, allDay, eventLocation, deleted, calendar_displayName) VALUES (1, ?, ?, ?, ?, ?, ?, 0, ?)",
                    title, description, dtstart, dtend, allDay ? 1 : 0, location, CalendarName);
                return db.ExecuteScalar<long>("SELECT last_insert_rowid()");
            }
        }
    }

    /// <summary>A query's rows, read before the call returns.</summary>
    public class ProviderCursor : Java.Lang.Object, Android.Database.ICursor
    {
        readonly string[] columns;
        readonly List<string[]> rows;
        int position = -1;
        bool closed;

        public ProviderCursor(string[] columns, List<string[]> rows) { this.columns = columns; this.rows = rows; }

        public int Count => rows.Count;
        public bool MoveToFirst() { position = 0; return rows.Count > 0; }
        public bool MoveToNext() { position++; return position < rows.Count; }
        public int GetColumnIndex(string columnName) => Array.FindIndex(columns, c => c.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Reading before MoveToFirst or past the last row throws ArgumentOutOfRangeException here,
        /// where Android's cursors throw CursorIndexOutOfBoundsException.
        /// </summary>
        public string GetString(int columnIndex) => closed ? throw new InvalidOperationException("the cursor is closed") : rows[position][columnIndex];
        public void Close() => closed = true;
        public int GetInt(int columnIndex) => (int)GetLong(columnIndex);

        public long GetLong(int columnIndex)
        {
            long value;
            // Every value is held as text, so anything that is not an integer string, such as
            // "2.5" or null, reads as 0 here; Android's SQLite cursor turns "2.5" into 2.
            return long.TryParse(GetString(columnIndex), out value) ? value : 0;
        }
    }
}

namespace Java.Util
{
    public class TimeZone : Java.Lang.Object
    {
        internal TimeZoneInfo Info { get; }
        TimeZone(TimeZoneInfo info) { Info = info; }

        public static TimeZone Default => new TimeZone(TimeZoneInfo.Local);
        public override string ToString() => Info.Id;
    }

    public enum CalendarField { Year = 1, Month = 2, Date = 5, DayOfMonth = 5, HourOfDay = 11, Minute = 12, Second = 13, Millisecond = 14 }

    /// <summary>
    /// Like java.util.Calendar: holds "now" in its time zone; Set changes one field (month 0-based), the
    /// others (seconds, milliseconds too) stay; out-of-range values roll over when the time is read.
    /// </summary>
    public class Calendar : Java.Lang.Object
    {
        readonly TimeZone zone;
        readonly Dictionary<CalendarField, int> fields = new Dictionary<CalendarField, int>();

        Calendar(TimeZone zone)
        {
            this.zone = zone;
            var now = TimeZoneInfo.ConvertTime(DateTime.UtcNow, zone.Info);
            fields[CalendarField.Year] = now.Year;
            fields[CalendarField.Month] = now.Month - 1;
            fields[CalendarField.Date] = now.Day;
            fields[CalendarField.HourOfDay] = now.Hour;
            fields[CalendarField.Minute] = now.Minute;
            fields[CalendarField.Second] = now.Second;
            fields[CalendarField.Millisecond] = now.Millisecond;
        }

        public static Calendar GetInstance(TimeZone zone) => new Calendar(zone);

        public void Set(CalendarField field, int value) => fields[field] = value;

        public long TimeInMillis
        {
            get
            {
                var local = new DateTime(fields[CalendarField.Year], 1, 1, 0, 0, 0, DateTimeKind.Unspecified)
                    .AddMonths(fields[CalendarField.Month]).AddDays(fields[CalendarField.Date] - 1)
                    .AddHours(fields[CalendarField.HourOfDay]).AddMinutes(fields[CalendarField.Minute])
                    .AddSeconds(fields[CalendarField.Second]).AddMilliseconds(fields[CalendarField.Millisecond]);
                // A local time inside a daylight-saving gap makes ConvertTimeToUtc throw, whereas
                // a lenient java.util.Calendar shifts it forward.
                return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone.Info)).ToUnixTimeMilliseconds();
            }
        }
    }
}
