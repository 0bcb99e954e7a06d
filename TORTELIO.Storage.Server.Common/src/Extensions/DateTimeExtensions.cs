using System;

namespace TORTELIO.Storage.Server.Common.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Seconds since 1970-01-01, the date taken as UTC.
        /// </summary>
        public static long ToUnixTime(this DateTime date)
        {
            return (long)(date - DateTime.UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// The UTC time of a count of seconds since 1970-01-01.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(this long seconds)
        {
            return DateTime.UnixEpoch.AddSeconds(seconds);
        }

        /// <summary>
        /// Whether summer time is in force at the date in the server's time zone.
        /// </summary>
        public static bool IsSummerTime(this DateTime date)
        {
            return TimeZoneInfo.Local.IsDaylightSavingTime(date);
        }

        /// <summary>
        /// Whether two date ranges overlap, ends included; a missing bound is open.
        /// </summary>
        public static bool IsIntersectIntervalDates(DateTime? start1, DateTime? end1, DateTime? start2, DateTime? end2)
        {
            return (start1 ?? DateTime.MinValue) <= (end2 ?? DateTime.MaxValue)
                && (start2 ?? DateTime.MinValue) <= (end1 ?? DateTime.MaxValue);
        }
    }
}
