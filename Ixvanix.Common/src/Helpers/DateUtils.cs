/*
 * Converts between DateTime values and Unix timestamps counted from 1970-01-01, and formats
 * durations as readable text. The current-time methods subtract the epoch's ticks from
 * DateTimeEx.UtcNow. Converting back adds seconds or milliseconds to an epoch of the requested
 * kind.
 */
using System;

namespace Ixvanix.Common.Helpers
{
    public static class DateUtils
    {
        public static long GetTimestampInMiliseconds()
        {
            var dt1970 = new TimeSpan(new DateTime(1970, 1, 1).Ticks);
            var now = new TimeSpan(DateTimeEx.UtcNow.Ticks) - dt1970;
            // The long cast drops the fractional part, leaving whole milliseconds since the epoch.
            return (long)now.TotalMilliseconds;
        }

        public static long GetTimestampInSeconds()
        {
            var dt1970 = new TimeSpan(new DateTime(1970, 1, 1).Ticks);
            var now = new TimeSpan(DateTimeEx.UtcNow.Ticks) - dt1970;
            return (long)now.TotalSeconds;
        }

        public static string SecondsTimestampToTzFormat(long val)
        {
            // The "s" pattern gives yyyy-MM-ddTHH:mm:ss with no zone, so Z is appended; an input
            // of 0 gives 1970-01-01T00:00:00Z.
            return SecondsTimestampToDateTime(val).ToString("s") + "Z";
        }

        public static long GetTimestamp(DateTime time)
        {
            return (long)time.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static DateTime SecondsTimestampToDateTime(double unixTimeStamp, DateTimeKind kind = DateTimeKind.Utc)
        {
            // Unix timestamp is seconds past epoch
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, kind);
            return dtDateTime.AddSeconds(unixTimeStamp);
        }

        public static DateTime MilisecondsTimestampToDateTime(double unixTimeStamp, DateTimeKind kind = DateTimeKind.Utc)
        {
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, kind);
            return dtDateTime.AddMilliseconds(unixTimeStamp);
        }

        public static string ToReadableString(this TimeSpan span)
        {
            // Each nonzero part adds its count, with a plural s when the count is not 1; 1 day, 2
            // hours, 0 minutes and 5 seconds gives "1 day, 2 hrs, 5 sec". Milliseconds are
            // ignored.
            var formatted = string.Format("{0}{1}{2}{3}",
                span.Duration().Days > 0 ? $"{span.Days:0} day{(span.Days == 1 ? string.Empty : "s")}, " : string.Empty,
                span.Duration().Hours > 0 ? $"{span.Hours:0} hr{(span.Hours == 1 ? string.Empty : "s")}, " : string.Empty,
                span.Duration().Minutes > 0 ? $"{span.Minutes:0} min{(span.Minutes == 1 ? string.Empty : "s")}, " : string.Empty,
                span.Duration().Seconds > 0 ? $"{span.Seconds:0} sec{(span.Seconds == 1 ? string.Empty : "s")}" : string.Empty);
            // When the seconds are zero, the last part ends with a comma, as in "3 mins, ", and
            // that comma is trimmed here; a span with every part zero becomes "0 sec.".
            if (formatted.EndsWith(", "))
                formatted = formatted.Substring(0, formatted.Length - 2);
            if (string.IsNullOrEmpty(formatted))
                formatted = "0 sec.";
            return formatted;
        }
    }
}
