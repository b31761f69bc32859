using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// BaseMachineID generates a unique ID hash based on the machine's hardware properties.
    /// </summary>
    public static class BaseMachineID
    {
        /// <summary>
        /// Returns a unique ID hash for the machine based on its hardware properties.
        /// </summary>
        /// <returns>A unique ID hash.</returns>
        public static string GetID()
        {
            string hash;
            try
            {
                // Serials from each class are concatenated in a fixed order, so the same hardware
                // always gives the same string and hash.
                string id = string.Empty;
                id += GetAllPropertyValues("Win32_BaseBoard");
                id += GetAllPropertyValues("Win32_BIOS");
                id += GetAllPropertyValues("Win32_Processor");
                id += GetAllPropertyValues("Win32_OperatingSystem");
                // An empty result means wmic returned nothing usable, so the Unity device
                // identifier is used instead of hashing an empty string.
                if (id.Length > 0)
                {
                    hash = GetMd5Hash(id);
                }
                else
                {
                    hash = SystemInfo.deviceUniqueIdentifier;
                }
            }
            catch (System.Exception)
            {
                hash = SystemInfo.deviceUniqueIdentifier;
            }
            return hash;
        }

        /// <summary>
        /// Calculates the MD5 hash of a given input string.
        /// </summary>
        /// <param name="input">The input string to hash.</param>
        /// <returns>The MD5 hash of the input string.</returns>
        private static string GetMd5Hash(string input)
        {
            byte[] hashBytes;
            using (MD5 md5 = MD5.Create())
            {
                hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            }
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                // Two lowercase hex digits per byte, so the 16-byte MD5 gives a 32-character
                // string.
                stringBuilder.Append(hashBytes[i].ToString("x2"));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Retrieves the serial numbers of all instances of a specified hardware class.
        /// </summary>
        /// <param name="className">The name of the Win32 class (e.g., "Win32_BaseBoard", "Win32_BIOS").</param>
        /// <returns>A string containing all serial numbers of the specified class.</returns>
        private static string GetAllPropertyValues(string className)
        {
            // Only these Win32 class names map to wmic aliases; any other name contributes nothing
            // to the ID.
            if (className == "Win32_BaseBoard")
            {
                className = "baseboard";
            }
            else if (className == "Win32_BIOS")
            {
                className = "bios";
            }
            else if (className == "Win32_Processor")
            {
                className = "cpu";
            }
            else if (className == "Win32_DiskDrive")
            {
                className = "diskdrive";
            }
            else if (className == "Win32_OperatingSystem")
            {
                className = "os";
            }
            else
            {
                return string.Empty;
            }
            Process p = new Process();
            ProcessStartInfo s = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "wmic.exe",
                Arguments = string.Format("{0} get serialnumber", className)
            };
            p.StartInfo = s;
            p.Start();
            // Waits for exit before reading the output. An output large enough to fill the pipe
            // buffer would block both sides, but serial number output is short.
            p.WaitForExit();
            string data = p.StandardOutput.ReadToEnd();
            data = data.Trim();
            // Drops the header line of wmic output: "SerialNumber\nABC123" becomes "ABC123".
            if (data.IndexOf("\n") != -1)
            {
                data = data.Substring(data.IndexOf("\n"));
            }
            return data.Replace("\n", string.Empty);
        }
    }
}
