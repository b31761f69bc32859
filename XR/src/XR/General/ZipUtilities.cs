using System;
using System.IO;
using UnityEngine;
using System.Xml.Serialization;
using Ionic.Zip;
using System.Xml;
using System.Text;

namespace XR.General
{
    /// <summary>
    /// Utility class for getting data out of a zip file, and zipping data up.
    /// </summary>
    public static class ZipUtilities
    {
        /// <summary>
        /// Gets a stream from a zip file
        /// </summary>
        /// <param name="zipFile">The complete path to the zip file</param>
        /// <param name="entryName">The name of the file to grab from the zip</param>
        /// <returns>An stream or null</returns>
        public static Stream GetZipFile(string zipFile, string entryName)
        {
            // Every entry with a matching name is written into the same stream, one after another.
            Stream result = new MemoryStream();
            try
            {
                using (ZipFile zip = ZipFile.Read(zipFile))
                {
                    foreach (ZipEntry entry in zip)
                    {
                        if (entry.FileName == entryName)
                        {
                            entry.Extract(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Exception extracting " + entryName + " from package " + zipFile + ": " + ex.AllMessages());
                return null;
            }

            // Zero bytes, including a missing entry, are reported as null, the same as a failure.
            if (result.Length == 0)
            {
                return null;
            }
            else
            {
                result.Position = 0;
                return result;
            }
        }

        /// <summary>
        /// Converts an image file inside a zip to a Unity sprite.
        /// </summary>
        /// <param name="zipFile">The full path to the zip package</param>
        /// <param name="imageName">The name for the image file</param>
        /// <returns>Returns a Sprite object or null</returns>
        public static Sprite ImageToSprite(string zipFile, string imageName)
        {
            try
            {
                byte[] ba = null;
                using (Stream zip = GetZipFile(zipFile, imageName))
                {
                    if (zip != null && zip.Length > 0)
                    {
                        ba = new byte[zip.Length];
                        // A single Read is relied on to fill the buffer. MemoryStream returns all
                        // the requested bytes.
                        zip.Read(ba, 0, ba.Length);
                    }
                }
                if (ba != null)
                {
                    // Size 2x2 is a placeholder. LoadImage resizes the texture to the decoded
                    // image.
                    Texture2D texture = new Texture2D(2, 2);
                    texture.LoadImage(ba);
                    // Pivot at the centre, with the sprite covering the whole texture.
                    return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Exception converting image " + imageName + " from zip " + zipFile + ": " + ex.AllMessages());
                return null;
            }

            return null;
        }

        /// <summary>
        /// Saves data to an XML file inside a zip file
        /// </summary>
        /// <typeparam name="T">The type of the data</typeparam>
        /// <param name="dataToSerialize">The data to save</param>
        /// <param name="fileNameWhenZipped">The name of the XML file to produce inside the zip.  If you leave off the extension, .xml will be used.</param>
        public static byte[] SaveToZipBytes<T>(T dataToSerialize, string fileNameWhenZipped)
        {
            // If the user passed in a name without an extension, use XML.
            if (!Path.HasExtension(fileNameWhenZipped))
            {
                fileNameWhenZipped += ".xml";
            }
            byte[] result = null;
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // The empty namespace mapping stops the xsi and xsd attributes from being written on
            // the root element.
            ns.Add("", "");
            using (MemoryStream stream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = Encoding.UTF8;
                settings.Indent = true;
                using (XmlWriter streamWriter = XmlWriter.Create(stream, settings))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    serializer.Serialize(streamWriter, dataToSerialize, ns);
                }
                // The stream is rewound so the zip entry reads the XML from the start. It is read
                // during Save, so the stream must stay open until then.
                stream.Position = 0;
                using (MemoryStream zipStream = new MemoryStream())
                {
                    using (ZipFile zip = new ZipFile())
                    {
                        // The entry time is local time, not UTC.
                        zip.AddEntry(fileNameWhenZipped, stream).ModifiedTime = DateTime.Now;
                        zip.Save(zipStream);
                    }
                    result = zipStream.ToArray();
                }
            }
            return result;
        }
    }
}
