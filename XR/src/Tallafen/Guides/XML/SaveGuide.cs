/*
 * Turns a GuideXML into a zip package, held in memory, with a single entry named guide.xml, which
 * is the entry LoadGuideFile reads back. The XML is first serialized as indented UTF-8 into one
 * stream, then zipped into a second stream whose bytes are returned.
 */
using System.IO;
using UnityEngine;
using System.Xml;
using System.Xml.Serialization;
using Ionic.Zip;
using System;
 


namespace Tallafen.Guides.XML
{
    public class SaveGuide
    {


        public byte[] SaveToZipBytes(GuideXML guideData)
        {
            Byte[] packageBytes = null;

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from adding xsi
            // and xsd namespace declarations to the root element.
            ns.Add("", "");

            using (MemoryStream guideXMLStream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings() { Encoding = System.Text.Encoding.UTF8, Indent = true };
                // Disposing the writer at the end of this block flushes all XML into the stream
                // before it is rewound.
                using (XmlWriter writer = XmlWriter.Create(guideXMLStream, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(GuideXML));
                    serializer.Serialize(writer, guideData, ns);
                }
                guideXMLStream.Position = 0; // go to the start

                using (MemoryStream zipStream = new MemoryStream())
                {

                    using (ZipFile zip = new ZipFile())
                    {
                        // The entry is read from the stream when zip.Save runs. That is why the
                        // XML stream is rewound first and stays open, through the outer using,
                        // until after Save.
                        ZipEntry guideEntry = zip.AddEntry("guide.xml", guideXMLStream);
                        guideEntry.ModifiedTime = DateTime.Now;
                        zip.Save(zipStream);
                    }

                    // ToArray copies the whole zip content whatever the stream's current position.
                    packageBytes = zipStream.ToArray();
                }
            } 

            return packageBytes;
        }
    } 
}
