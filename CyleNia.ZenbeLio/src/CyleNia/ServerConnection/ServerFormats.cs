using System;
using System.Globalization;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// How numbers and times are written between us and the server.  Numbers use the invariant
    /// culture.  Times are time_t values: seconds since 1970 UTC.
    /// </summary>
    public static class ServerFormats
    {
        private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime Now
        {
            get { return DateTime.Now; }
        }

        public static bool TryParse(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryParse(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static string ToString(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 0 means no time at all.
        /// </summary>
        public static DateTime? FromTimeT(long timeT)
        {
            if (0 == timeT)
            {
                return null;
            }
            return _epoch.AddSeconds(timeT).ToLocalTime();
        }

        public static long ToTimeT(DateTime time)
        {
            return (long)(time.ToUniversalTime() - _epoch).TotalSeconds;
        }
    }
}
