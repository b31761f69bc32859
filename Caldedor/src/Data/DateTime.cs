/*
 * Copies a calendar timestamp (year down to seconds) out of a native handle into six integers and
 * gives it value equality. Inside Caldedor.Data this class takes precedence over System.DateTime,
 * but code that imports both namespaces has to qualify the name.
 */
using System.Runtime.InteropServices;
using System;

namespace Caldedor.Data
{
    public class DateTime
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern Int32 Date_time_year(IntPtr dateTime);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern Int32 Date_time_month(IntPtr dateTime);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern Int32 Date_time_day(IntPtr dateTime);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern Int32 Date_time_hours(IntPtr dateTime);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern Int32 Date_time_minutes(IntPtr dateTime);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern Int32 Date_time_seconds(IntPtr dateTime);

        public Int32 year { get; protected set; }
        public Int32 month { get; protected set; }
        public Int32 day { get; protected set; }
        public Int32 hours { get; protected set; }
        public Int32 minutes { get; protected set; }
        public Int32 seconds { get; protected set; }

        /// <summary>
        /// Reads each field once from the native handle and does no range or calendar validation,
        /// so values are kept exactly as the native side returns them.
        /// </summary>
        public DateTime(IntPtr dateTime)
        {
            year = Date_time_year(dateTime);
            month = Date_time_month(dateTime);
            day = Date_time_day(dateTime);
            hours = Date_time_hours(dateTime);
            minutes = Date_time_minutes(dateTime);
            seconds = Date_time_seconds(dateTime);
        }

        /// <summary>
        /// Two timestamps are equal when all their fields are.
        /// </summary>
        public override bool Equals(object obj) => obj is DateTime other && (year, month, day, hours, minutes, seconds) == (other.year, other.month, other.day, other.hours, other.minutes, other.seconds);
        /// <summary>
        /// Combines the same six fields that Equals compares, so two equal timestamps always
        /// produce the same hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(year, month, day, hours, minutes, seconds);
        /// <summary>
        /// Two nulls are equal and one null is not; for a non-null a and a null b, the pattern test
        /// in Equals fails and returns false.
        /// </summary>
        public static bool operator ==(DateTime a, DateTime b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DateTime a, DateTime b) => !(a == b);
    }
}
