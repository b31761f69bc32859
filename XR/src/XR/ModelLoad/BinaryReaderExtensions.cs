using System.IO;
using System.Text;

namespace XR.ModelLoad
{
    /// <summary>Binary reader extension methods</summary>
    internal static class BinaryReaderExtensions
    {
        /// <summary>Read length-prefixed text from stream</summary>
        /// <param name="reader">Stream with UTF-8 string data</param>
        /// <returns>string value from binary stream</returns>
        public static string ReadText(this BinaryReader reader)
        {
            // The Int32 prefix is a byte count, not a character count. Zero returns without
            // reading any bytes.
            int length = reader.ReadInt32();
            if (length == 0)
            {
                return string.Empty;
            }

            // de-obfuscate string (un-XOR)
            byte[] data = reader.ReadBytes(length);
            for (int i = 0; i < data.Length; ++i)
            {
                // Every byte is XORed with the same constant before UTF-8 decoding, so the writer
                // must apply it too. The loop uses data.Length because ReadBytes returns fewer
                // bytes at end of stream.
                data[i] ^= 137;
            }

            return Encoding.UTF8.GetString(data);
        }
    }
}
