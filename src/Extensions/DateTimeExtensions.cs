/*
 * Converts DateTime values to Unix-epoch milliseconds or seconds, and parses colon-separated
 * hour:minute:second text into a TimeSpan. Empty or unparsable text gives null.
 */
using System;

namespace Braritro.Shared.Extensions
{
    public static class DateTimeExtensions
    {
        static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ConvertToUnixMilliseconds(this DateTime dateTime)
        {
            // Math.Round uses round-half-to-even by default, so 2.5 ms becomes 2 and 3.5 ms
            // becomes 4. Times before 1970 give negative results.
            return (long)Math.Round((ToUtc(dateTime) - _epoch).TotalMilliseconds);
        }

        public static long ConvertToUnixSeconds(this DateTime dateTime)
        {
            return (long)Math.Round((ToUtc(dateTime) - _epoch).TotalSeconds);
        }

        /// <summary>
        /// A local time is converted; a UTC or unspecified time is taken as UTC.
        /// </summary>
        static DateTime ToUtc(DateTime dateTime) => dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;

        public static TimeSpan? ConvertSpan(this string? span)
        {
            try
            {
                if (!string.IsNullOrEmpty(span))
                {
                    var l = span.Split(':');
                    for (var i = 0; i < l.Length; i++)
                    {
                        // Leading zeros are stripped and an emptied part becomes "00". For
                        // example, "08:05" becomes "8" and "5", which gives 8 hours 5 minutes, and
                        // "00" still parses as zero.
                        l[i] = l[i].TrimStart('0').Trim();
                        if (string.IsNullOrEmpty(l[i]))
                            l[i] = "00";
                    }
                    // Parts after the third are ignored, so "1:2:3:4" gives 1:02:03.
                    if (l.Length >= 3)
                        return new TimeSpan(int.Parse(l[0]), int.Parse(l[1]), int.Parse(l[2]));
                    if (l.Length >= 2)
                        return new TimeSpan(int.Parse(l[0]), int.Parse(l[1]), 0);
                    if (l.Length >= 1)
                        return new TimeSpan(int.Parse(l[0]), 0, 0);
                }
            }
            catch { }
            // Both a failed int.Parse and an out-of-range TimeSpan are swallowed by the catch and
            // end up here as null.
            return null;
        }
    }
}
