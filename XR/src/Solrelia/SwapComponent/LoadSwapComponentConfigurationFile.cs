/*
 * Reads a SwapComponentConfiguration from the configuration.xml entry inside one or more zip
 * archives, and converts configurations to and from XML strings. Each path builds its own
 * XmlSerializer for the type and reads through an XmlReader created with the shared reader
 * settings. The zip loaders report failure through a false return and an error message. String
 * parsing logs the error and returns null.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;
using XR.General;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Loads and parses the configuration.xml file from a zip.
    /// </summary>
    public class LoadSwapComponentConfigurationFile : IExperienceFileLoader
    {
        /// <summary>
        /// Every reader in this class uses these settings. A DOCTYPE in the input makes XmlReader
        /// throw, which the callers catch as a failed parse, and no external resources are
        /// resolved.
        /// </summary>
        private static readonly XmlReaderSettings _safeReaderSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };

        /// <summary>
        /// Holds the last configuration read, or null after a failed load; the loaders return false
        /// exactly when this is null.
        /// </summary>
        public SwapComponentConfiguration SwapComponentConfiguration { get; private set; }
        /// <summary>
        /// Only LoadFromZips fills this, in the order of the zip paths given; LoadFromZip leaves it
        /// as it was.
        /// </summary>
        public List<SwapComponentConfiguration> SwapComponentConfigurations { get; private set; }

        public bool LoadFromZip(string zipFile, out string error)
        {
            error = string.Empty;
            // Starting from an empty configuration keeps data from an earlier call out of this
            // one. Any exception while opening the entry or parsing replaces it with null.
            SwapComponentConfiguration = new SwapComponentConfiguration();

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SwapComponentConfiguration));
                using (Stream configurationFile = ZipUtilities.GetZipFile(zipFile, "configuration.xml"))
                using (XmlReader reader = XmlReader.Create(configurationFile, _safeReaderSettings))
                {
                    SwapComponentConfiguration = (SwapComponentConfiguration)serializer.Deserialize(reader);
                }
            }
            catch (System.Exception e)
            {
                error = "Failed to process the swap configuration data:\n" + e.Message;
                SwapComponentConfiguration = null;
            }

            return SwapComponentConfiguration != null;
        }

        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = string.Empty;
            // With an empty path list the loop never runs, so the empty configuration stays and
            // the call returns true with an empty list.
            SwapComponentConfiguration = new SwapComponentConfiguration();
            SwapComponentConfigurations = new List<SwapComponentConfiguration>();

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SwapComponentConfiguration));
                // Stops at the first failing archive. For paths A, B and C where B fails, the list
                // keeps A's configuration, the property becomes null, and the call returns false
                // with B's message.
                for (int i = 0; i < zipFiles.Count; i++)
                {
                    using (Stream configurationFile = ZipUtilities.GetZipFile(zipFiles[i], "configuration.xml"))
                    using (XmlReader reader = XmlReader.Create(configurationFile, _safeReaderSettings))
                    {
                        SwapComponentConfiguration = (SwapComponentConfiguration)serializer.Deserialize(reader);
                        SwapComponentConfigurations.Add(SwapComponentConfiguration);
                    }
                }
            }
            catch (System.Exception e)
            {
                error = "Failed to process the swap configuration data:\n" + e.Message;
                SwapComponentConfiguration = null;
            }

            return SwapComponentConfiguration != null;
        }

        public string GetXMLStringFromDefinition(SwapComponentConfiguration swapComponentConfiguration)
        {
            // A null definition gives an empty string rather than an exception.
            if (swapComponentConfiguration == null)
            {
                return "";
            }

            XmlSerializer serializer = new XmlSerializer(typeof(SwapComponentConfiguration));
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, swapComponentConfiguration);
                return writer.ToString();
            }
        }

        public SwapComponentConfiguration GetDefinitionFromXMLString(string xmlString)
        {
            // Unlike the zip loaders, failures here are logged and signalled only by a null
            // return. This includes a null string, which StringReader rejects inside the try.
            SwapComponentConfiguration swapComponentConfiguration = new SwapComponentConfiguration();

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SwapComponentConfiguration));
                using (StringReader stringReader = new StringReader(xmlString))
                using (XmlReader reader = XmlReader.Create(stringReader, _safeReaderSettings))
                {
                    swapComponentConfiguration = (SwapComponentConfiguration)serializer.Deserialize(reader);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError("Failed to process the SwapConfiguration data:\n" + e.Message);
                swapComponentConfiguration = null;
            }

            return swapComponentConfiguration;
        }
    }
}
