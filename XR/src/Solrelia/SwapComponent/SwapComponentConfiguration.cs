/*
 * XML-serializable records of a saved swap configuration: a name, the list of
 * original-to-alternative swaps with each alternative's material overrides, and a
 * configuration-wide material list. The attribute and element names fix the XML shape that is
 * written and read.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Solrelia.SwapComponent
{
    public class SwapComponentConfiguration
    {
        [XmlAttribute("ConfigurationName")]
        public string ConfigurationName;

        [XmlElement("SwappedComponents")]
        public SwappedComponents SwappedComponents;

        [XmlElement("SwappedMaterialConfiguration")]
        public SwapMaterialConfiguration SwappedMaterialConfiguration;
    }

    public class SwappedComponents
    {
        /// <summary>
        /// Items are written as repeated SwappedComponent elements directly under
        /// SwappedComponents, with no extra wrapping element.
        /// </summary>
        [XmlElement("SwappedComponent")]
        public List<SwappedComponentInstance> SwappedComponentsInstances;
    }

    public class SwappedComponentInstance
    {
        [XmlAttribute("OriginalInstanceID")]
        public int OriginalInstanceID;
        [XmlAttribute("OriginalCADFileGuid")]
        public string OriginalCADFileGuid;
        [XmlAttribute("AlternativeInstanceID")]
        public int AlternativeInstanceID;
        [XmlAttribute("AlternativeCADFileGuid")]
        public string AlternativeCADFileGuid;
        [XmlElement("AlternativeModelMaterialConfiguration")]
        public SwapMaterialConfiguration SwappedMaterialConfiguration;

        /// <summary>
        /// Skipped by XmlSerializer, so this only holds a value set at runtime.
        /// </summary>
        [XmlIgnore]
        public int LoadedAsInstanceID;
    }

    public class SwapMaterialConfiguration
    {
        [XmlElement("SwappedMaterial")]
        public List<SwappedMaterial> SwappedMaterials;
    }

    public class SwappedMaterial
    {
        [XmlAttribute("PartName")]
        public string PartName;
        [XmlAttribute("MaterialString")]
        public string MaterialString;
    }
}
