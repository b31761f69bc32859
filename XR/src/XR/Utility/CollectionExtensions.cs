/*
 * String collection helpers: joining values with commas, taking the first value, and keeping an
 * optionally bounded list where the most recently added value sits at the end.
 */
using System.Text;
using System.Collections.Generic;

namespace XR.Utility
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Values are joined as they are, with no quoting. An empty sequence gives an empty string,
        /// and [a, b] gives "a,b".
        /// </summary>
        public static string ToCSV(this IEnumerable<string> enumeration)
        {
            var sb = new StringBuilder();
            var isFirst = true;
            foreach (var i in enumeration)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    sb.Append(",");
                }
                sb.Append(i);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first element or an empty string, so an empty sequence and an empty first
        /// value look the same.
        /// </summary>
        public static string First(this IEnumerable<string> enumeration)
        {
            foreach (var i in enumeration)
            {
                return i;
            }
            return string.Empty;
        }

        /// <summary>
        /// Null or empty values are ignored. An existing value moves to the end; a new value is
        /// appended after evicting index 0 when at a positive limit. With limit 3, [a, b, c] plus d
        /// gives [b, c, d], and then plus b gives [c, d, b].
        /// </summary>
        public static void Append(this IList<string> list, string value, int limit = -1)
        {
            if (!string.IsNullOrEmpty(value))
            {
                if (list.Contains(value))
                {
                    if (list.IndexOf(value) < list.Count - 1)
                    {
                        list.Remove(value);
                        list.Add(value);
                    }
                }
                else
                {
                    if (limit > 0 && list.Count >= limit)
                    {
                        list.RemoveAt(0);
                    }

                    list.Add(value);
                }
            }
        }
    }
}
