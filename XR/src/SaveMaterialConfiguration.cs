/*
 * Serializes a MaterialConfigurationDefinition to indented UTF-8 XML and stores it as
 * materialconfiguration.xml inside an in-memory zip, returning the archive bytes. The loader reads
 * that same entry name.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Ionic.Zip;

public class SaveMaterialConfiguration
{
    public byte[] SaveToZipBytes(MaterialConfigurationDefinition materialConfigurationData)
    {
        byte[] bytes = null;
        XmlSerializerNamespaces emptyNamespaces = new XmlSerializerNamespaces();
        // Suppresses the xsi and xsd namespace declarations the serializer would otherwise add to
        // the root.
        emptyNamespaces.Add("", "");

        using (MemoryStream outputXML = new MemoryStream())
        {
            XmlWriterSettings settings = new XmlWriterSettings() { Encoding = Encoding.UTF8, Indent = true };
            // Serializer
            using (XmlWriter tw = XmlWriter.Create(outputXML, settings))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(MaterialConfigurationDefinition));
                serializer.Serialize(tw, materialConfigurationData, emptyNamespaces);
            }

            // The zip reads the XML from the current position, so it is reset to the start.
            outputXML.Position = 0;

            // Zipper
            using (var outStream = new MemoryStream())
            {
                using (ZipFile zip = new ZipFile())
                {
                    var fileToAdd = zip.AddEntry("materialconfiguration.xml", outputXML);
                    fileToAdd.ModifiedTime = DateTime.Now;
                    // The XML stream is still open here because the zip reads it while saving.
                    zip.Save(outStream);
                }

                bytes = outStream.ToArray();
            }
        }

        return bytes;
    }
}
