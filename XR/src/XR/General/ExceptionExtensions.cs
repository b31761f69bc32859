/*
 * Joins an exception's message with those of its inner exceptions, separated by "|", with the
 * innermost message first.
 */
using System;
using System.Text;

namespace XR.General
{
    /// <summary>
    /// A class where we can extend methods for exceptions.
    /// </summary>
    public static class ExceptionExtensions
    {
        public static string AllMessages(this Exception ex)
        {
            StringBuilder sb = new StringBuilder(ex.Message);
            Exception ex2 = ex.InnerException;
            while (ex2 != null)
            {
                // An outer "A" wrapping "B", which wraps "C", yields "C|B|A".
                sb.Insert(0, "|");
                sb.Insert(0, ex2.Message);
                ex2 = ex2.InnerException;
            }
            return sb.ToString();
        }
    }
}
