/*
 * Reads material configurations from zip archives by deserializing each archive's
 * materialconfiguration.xml into a MaterialConfigurationDefinition. LoadFromZip sets
 * MaterialConfiguration. LoadFromZips fills MaterialConfigurations in order and leaves
 * MaterialConfiguration holding the last one read. Both return false on any exception and put its
 * message in error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.General;
using XR.External;

public class LoadMaterialConfigurationFile : IExperienceFileLoader
{
    public MaterialConfigurationDefinition MaterialConfiguration { get; private set; }

    public List<MaterialConfigurationDefinition> MaterialConfigurations { get; private set; }


    public bool LoadFromZip(string zipFile, out string error)
    {
        error = string.Empty;
        MaterialConfiguration = new MaterialConfigurationDefinition();

        try
        {
            XmlSerializer serializer = new XmlSerializer(typeof(MaterialConfigurationDefinition));

            using (var stream = ZipUtilities.GetZipFile(zipFile, "materialconfiguration.xml"))
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                MaterialConfiguration = (MaterialConfigurationDefinition)serializer.Deserialize(reader);
            }
        }
        catch (Exception e)
        {
            error = "Failed to process the animation data:\n" + e.Message;
            // A null result is what makes the method return false.
            MaterialConfiguration = null;
        }

        return (MaterialConfiguration != null);
    }

    public bool LoadFromZips(List<string> zipFiles, out string error)
    {
        error = string.Empty;
        // Starts non-null, so an empty list of archives returns true with an empty
        // MaterialConfigurations.
        MaterialConfiguration = new MaterialConfigurationDefinition();
        MaterialConfigurations = new List<MaterialConfigurationDefinition>();

        try
        {
            XmlSerializer serializer = new XmlSerializer(typeof(MaterialConfigurationDefinition));
            // The first archive that throws ends the loop; definitions read before it stay in
            // MaterialConfigurations.
            for (int j = 0; j < zipFiles.Count; j++)
            {
                using (var stream = ZipUtilities.GetZipFile(zipFiles[j], "materialconfiguration.xml"))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    MaterialConfiguration = (MaterialConfigurationDefinition)serializer.Deserialize(reader);
                    MaterialConfigurations.Add(MaterialConfiguration);
                }
            }
        }
        catch (Exception e)
        {
            error = "Failed to process the animation data:\n" + e.Message;
            MaterialConfiguration = null;
        }

        return (MaterialConfiguration != null);
    }
}
