/*
 * Matches an XML root named AlternateGeometry holding Object elements. Each Object gives, in
 * attributes, a model node name and its binary file.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TS_Ungroup
{
    [Serializable]
    [XmlRoot("AlternateGeometry")]
    public class UngroupDefinition
    {
        [XmlElement("Object")]
        public List<UngroupObject> UngroupObjects;
    }

    [Serializable]
    public class UngroupObject
    {
        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("file")]
        public string File;
    }
}
