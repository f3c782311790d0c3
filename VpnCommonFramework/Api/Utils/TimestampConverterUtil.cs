/*
 * Converts Unix-epoch seconds to a DateTime of unspecified kind; for example 86400 gives one day
 * past the epoch start.
 */
using System;

namespace VpnCommonFramework.Api.Utils
{
    public class TimestampConverterUtil
    {
        public static DateTime GetDateTimeFromTimestamp(double seconds)
        {
            // Anything below one second, such as 0.5 or a negative value, yields
            // DateTime.MaxValue.
            if (Math.Floor(seconds) <= 0)
            {
                return DateTime.MaxValue;
            }

            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            dtDateTime = dtDateTime.AddSeconds(seconds);

            return dtDateTime;
        }
    }
}
