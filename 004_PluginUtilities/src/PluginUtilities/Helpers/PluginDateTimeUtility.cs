/*
 * Date helpers for plugin expiry checks. They parse duration strings, compare timestamps with the
 * local clock, and parse expiry dates as UTC with a fallback in days.
 */
using System;
using System.Globalization;
using System.Xml;

namespace PluginUtilities.Helpers
{
    public static class PluginDateTimeUtility
    {
        public static TimeSpan ConvertStringToTimeSpan(string expirationFromDigest)
        {
            // Expects an XML duration such as "P7D", which gives 7 days; other text throws
            // FormatException.
            return XmlConvert.ToTimeSpan(expirationFromDigest);
        }

        public static bool IsTimestampInFuture(DateTime timestamp)
        {
            var currentTime = DateTime.Now;
            // The comparison is strict, so a timestamp equal to now is neither future nor past.
            if (timestamp > currentTime)
            {
                return true;
            }

            return false;
        }

        public static bool IsTimestampInPast(DateTime timestamp)
        {
            var currentTime = DateTime.Now;
            if (timestamp < currentTime)
            {
                return true;
            }

            return false;
        }

        public static bool IsCurrentTimestampInRange(DateTime firstTimestamp, DateTime secondTimestamp)
        {
            // The range is inclusive and each check reads the clock separately; e.g. first = now
            // minus 1 hour and second = now plus 1 hour gives true.
            if (IsTimestampInFuture(firstTimestamp) || IsTimestampInPast(secondTimestamp))
            {
                return false;
            }
            return true;
        }

        public static DateTime ParseDateOrFallbackToDefault(string expirationDate, int defaultDays)
        {
            if (!string.IsNullOrEmpty(expirationDate))
            {
                // A null provider means the current culture; the parsed value is converted to UTC,
                // and unparseable text throws.
                return DateTime.Parse(expirationDate, null, DateTimeStyles.AdjustToUniversal);
            }

            // For example, defaultDays = 30 gives 30 days after the current UTC time.
            return DateTime.UtcNow.AddDays(defaultDays);
        }
    }
}
