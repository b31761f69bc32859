/*
 * Loads a guide package by finding the guide.xml entry in a zip file and deserializing it into a
 * GuideXML. The result is exposed through the GuideXML property, with a user-facing message
 * returned through the error out parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UnityEngine;
using System.Xml.Serialization;
using XR.External;
using XR.General;
using Tallafen.Guides.GuideData;
using Tallafen.Guides.XML; 
using static Tallafen.Guides.GuideData.Data;
namespace Tallafen.Guides.XML
{
    public class LoadGuideFile : IExperienceFileLoader
    {
        public GuideXML GuideXML { get; private set; }
        /// <summary>
        /// Returns true only when deserialization produced an object. On every failure path, error
        /// holds a message for the user and details go to the Unity log.
        /// </summary>
        public bool LoadFromZip(string zipFile, out string error)
        {
            error = string.Empty;
            // Cleared first so that a failed call never leaves a guide from an earlier call in the
            // property.
            GuideXML = null;

            try
            {
                if (!File.Exists(zipFile))
                {
                    error = "The experience package file could not be found!";
                    Debug.LogWarning("Failed to find package file " + zipFile);
                }
                else
                { 
                    XmlSerializer serializer = new XmlSerializer(typeof(GuideXML));
                    // A using statement accepts a null resource, and null here means the entry was
                    // not found in the archive.
                    using (Stream stream = ZipUtilities.GetZipFile(zipFile, "guide.xml"))
                    {
                        if (stream != null)
                        {
                            // With DTD processing prohibited, a document type declaration makes
                            // the reader throw, which the catch below reports. With no resolver
                            // set, no external resources are fetched.
                            XmlReaderSettings readerSettings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                            using (XmlReader reader = XmlReader.Create(stream, readerSettings))
                            {
                                GuideXML = (GuideXML)serializer.Deserialize(reader);
                            }
                        }
                        else
                        {
                            error = "The experience definition data could not be found!";
                            Debug.LogWarning("Failed to find guides.xml in " + zipFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including malformed XML or a failed zip read, is logged and its
                // message appended to the user-facing error. The property is then cleared again.
                Debug.LogException(ex);
                error = "Failed to process the Guide data:\n" + ex.Message;
                GuideXML = null;
            }

            return GuideXML != null;
        }

        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = "";
            return false;
        }

    } 
}
