/*
 * Reads an XML entry from a zip archive and turns it into an UngroupDefinition exposed through a
 * property, reporting success as a bool with an error message. The method for several zips loads
 * nothing and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace TS_Ungroup
{
    /// <summary>
    /// Reads the ungroup definition from an experience zip file
    /// </summary>
    public class LoadUngroupFile : IExperienceFileLoader
    {
        public UngroupDefinition UngroupDefinition { get; private set; }

        public bool LoadFromZip(string zipFile, out string error)
        {
            error = string.Empty;
            UngroupDefinition = new UngroupDefinition();

            try
            {
                var serializer = new XmlSerializer(typeof(UngroupDefinition));
                // DTD processing is prohibited and no resolver is set, so parsing cannot pull in
                // external entities or definitions.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };

                using (Stream stream = ZipUtilities.GetZipFile(zipFile, "ungroup.xml"))
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    UngroupDefinition = (UngroupDefinition)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                error = "Failed to process the Layout Load Detail data:\n" + ex.Message;
                // Setting the property to null on any exception makes the method return false, so
                // callers never get a half-filled definition.
                UngroupDefinition = null;
            }

            return UngroupDefinition != null;
        }

        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = "";
            return false;
        }
    }
}
