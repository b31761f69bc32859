using System;
using System.Linq;

namespace XR.Utility
{
    public static class EnumExtensions
    {
        /// <summary>
        /// A null flag or a flag of a different enum type returns false. A zero flag always returns
        /// true. Convert.ToUInt32 throws on negative or out-of-range values.
        /// </summary>
        public static bool HasFlag(this Enum variable, Enum flag)
        {
            // check if from the same type.
            if (flag == null || variable.GetType() != flag.GetType()) { return false; }

            var flg = Convert.ToUInt32(flag);
            return (Convert.ToUInt32(variable) & flg) == flg;
        }

        /// <summary>
        /// Sets the next value based on the current. Loops around if necessary.
        /// </summary>
        public static T NextEnumValue<T>(this T src) where T : Enum
        {
            T[] Arr = (T[])Enum.GetValues(src.GetType());
            int j = Array.IndexOf<T>(Arr, src) + 1;

            return (Arr.Length == j) ? Arr[0] : Arr[j];
        }
    }
}
