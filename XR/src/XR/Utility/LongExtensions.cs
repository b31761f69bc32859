/*
 * Formats a byte count as a human-readable size.
 */
using System;

namespace XR.Utility
{
    public static class LongExtensions
    {
        // http://stackoverflow.com/a/18651665
        public static string ToSizeString(this long bytes)
        {
            // Zero gives an empty string, and negative counts fall into the bytes branch.
            if (bytes == 0)
            {
                return string.Empty;
            }
            else if (bytes < 1024)
            {
                return String.Format("{0:N0} bytes", bytes);
            }

            // Integer division happens before the conversion to float, so 1536 bytes becomes 1 and
            // shows "1 KB". Each later step divides by 1024 again, up to TB.
            float fileSize = bytes / 1024;

            if (fileSize < 1024)
            {
                return String.Format("{0:N0} KB", fileSize);
            }

            fileSize = fileSize / 1024;

            if (fileSize < 1024)
            {
                return String.Format("{0:N0} MB", fileSize);
            }

            fileSize = fileSize / 1024;

            if (fileSize < 1024)
            {
                return String.Format("{0:N0} GB", fileSize);
            }

            fileSize = fileSize / 1024;
            return String.Format("{0:N0} TB", fileSize);
        }
    }
}
