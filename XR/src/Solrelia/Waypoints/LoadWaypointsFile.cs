using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace Solrelia.Waypoints
{
    /// <summary>
    /// Load the waypoints file into a C# class using serialization.
    /// Options are to load from an XML string, or from the file within a zipped experience file
    /// </summary>
    public class LoadWaypointsFile : IExperienceFileLoader
    {
        public WaypointsDefinition WaypointsDefinition { get; private set; }

        public List<WaypointsDefinition> WaypointsDefinitions { get; private set; }

        public bool LoadFromZip(string zipFile, out string error)
        {
            // On success error is empty; on failure the property is null and error holds the
            // exception message.
            error = string.Empty;

            // Create empty waypoints definition, in case loading fails
            WaypointsDefinition = new WaypointsDefinition();

            // Try loading the waypoints from the zip file
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(WaypointsDefinition));

                // Get waypoints XML file from zip file
                using(Stream waypointsZipEntry = ZipUtilities.GetZipFile(zipFile, "WaypointsDefinition.xml"))
                using(XmlReader xmlReader = XmlReader.Create(waypointsZipEntry, CreateSafeReaderSettings()))
                {
                    WaypointsDefinition = (WaypointsDefinition)serializer.Deserialize(xmlReader);
                }
            }
            catch (System.Exception ex)
            {
                error = "Failed to process the Waypoints data:\n" + ex.Message;
                WaypointsDefinition = null;
            }

            return (WaypointsDefinition != null);
        }

        /// <summary>
        /// All-or-nothing: one failing zip nulls the whole list, even if earlier zips loaded.
        /// WaypointsDefinition is reset to an empty object and not filled here.
        /// </summary>
        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = string.Empty;

            // Create empty waypoints definition, in case loading fails
            WaypointsDefinition = new WaypointsDefinition();
			WaypointsDefinitions = new List<WaypointsDefinition>();

            // Try loading the waypoints from the zip files
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(WaypointsDefinition));

                // Get waypoints XML file from zip files
                for (int i = 0; i < zipFiles.Count; i ++)
                {
                    using(Stream waypointsZipEntry = ZipUtilities.GetZipFile(zipFiles[i], "WaypointsDefinition.xml"))
                    using(XmlReader xmlReader = XmlReader.Create(waypointsZipEntry, CreateSafeReaderSettings()))
                    {
                        WaypointsDefinitions.Add((WaypointsDefinition)serializer.Deserialize(xmlReader));
                    }
                }
            }
            catch (System.Exception ex)
            {
                error = "Failed to process the Waypoints data:\n" + ex.Message;
                WaypointsDefinitions = null;
            }
			return (WaypointsDefinitions != null);
        }

        /// <summary>
		/// Serialises an object to an XML string
		/// </summary>
		/// <param name="waypointsDefinition">Source object which will be serialized</param>
        public string GetXMLStringFromDefinition(WaypointsDefinition waypointsDefinition)
        {
            // Returns an empty string for null, not an XML document.
            if (waypointsDefinition == null)
            {
                return "";
            }

            XmlSerializer serializer = new XmlSerializer(typeof(WaypointsDefinition));

            using (StringWriter textWriter = new StringWriter())
            {
                serializer.Serialize(textWriter, waypointsDefinition);
                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Creates a WaypointsDefinition from an XML string
        /// </summary>
        public WaypointsDefinition GetDefinitionFromXMLString(string xmlString)
        {
            // Returns null on any failure, including a null xmlString; the error is only logged.
            WaypointsDefinition waypointsDefinition = new WaypointsDefinition();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(WaypointsDefinition));
                using (StringReader textReader = new StringReader(xmlString))
                using (XmlReader xmlReader = XmlReader.Create(textReader, CreateSafeReaderSettings()))
                {
                    waypointsDefinition = (WaypointsDefinition)serializer.Deserialize(xmlReader);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError("Failed to process the Waypoints data:\n" + ex.Message);
                waypointsDefinition = null;
            }

            return waypointsDefinition;
        }

        /// <summary>
        /// Ignores DTDs and resolves no external resources, so documents cannot pull in outside
        /// entities or files.
        /// </summary>
        private static XmlReaderSettings CreateSafeReaderSettings()
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
        }
    }
}
