using System;

namespace VELNORA.Helpers
{
    public static class Time
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds from the Unix epoch to the given UTC time.
        /// </summary>
        public static long UnixTimestampInMillisecs(DateTime utc)
        {
            return (long)(utc.ToUniversalTime() - Epoch).TotalMilliseconds;
        }

        internal static DateTime FromUnixTimestampInMillisecs(long milliseconds)
        {
            return Epoch.AddMilliseconds(milliseconds);
        }
    }
}
