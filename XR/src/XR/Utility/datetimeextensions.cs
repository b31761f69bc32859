/*
 * Formats a DateTime as month name, ordinal day and year, optionally followed by the short time.
 */
using System;

namespace XR.Utility
{
    public static class DateTimeExtensions
    {
        public static string ToDateText(this DateTime dt)
        {
            string suffix;

            // 11, 12 and 13 are excluded so they get "th"; 21 gives "st", 22 gives "nd" and 23
            // gives "rd".
            if (dt.Day != 11 && dt.Day % 10 == 1)
            {
                suffix = "st";
            }
            else if (dt.Day != 12 && dt.Day % 10 == 2)
            {
                suffix = "nd";
            }
            else if (dt.Day != 13 && dt.Day % 10 == 3)
            {
                suffix = "rd";
            }
            else
            {
                suffix = "th";
            }

            // Month name and time formatting follow the current culture.
            return string.Format("{0:MMMM} {1}{2} {3:yyyy}", dt, dt.Day, suffix, dt);
        }

        public static string ToDateTimeText(this DateTime dt)
        {
            return dt.ToDateText() + ", " + dt.ToShortTimeString();
        }
    }
}
