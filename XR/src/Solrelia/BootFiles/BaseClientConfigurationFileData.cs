/*
 * XML-bound fields for the shared part of the client config file. An absent entry is detected by a
 * sentinel value: null or empty text for the strings, and -1 for the quality thresholds.
 */
using System.Xml.Serialization;

namespace Solrelia.BootFiles
{
    public class BaseClientConfigurationFileData
    {
        [XmlElement]
        public string UseTransitioning;

        [XmlElement]
        public string RenderDoubleSided;

        [XmlElement]
        public int HighModelLoadQualityThreshold = -1;

        [XmlElement]
        public int LowModelLoadQualityThreshold = -1;

        [XmlElement]
        public string PreDefinedURLsTitle;
        
        /// <summary>
        /// Serialised as a PreDefinedURLs element holding ConfigurationFileURL children; the field
        /// stays null when the element is missing.
        /// </summary>
        [XmlArray("PreDefinedURLs")]
        [XmlArrayItem("ConfigurationFileURL")]
        public ConfigurationFileURL[] PreDefinedURLs;

        public bool HasTransitioningSetting => !string.IsNullOrEmpty(UseTransitioning);
        public bool HasDoubleSidedSetting => !string.IsNullOrEmpty(RenderDoubleSided);
        /// <summary>
        /// An explicit -1 in the file reads the same as a missing entry.
        /// </summary>
        public bool HasHighQualitySetting => !(HighModelLoadQualityThreshold == -1);
        public bool HasLowQualitySetting => !(LowModelLoadQualityThreshold == -1);
        public virtual bool HasConfigSettings => HasTransitioningSetting || HasDoubleSidedSetting || HasHighQualitySetting || HasLowQualitySetting;
    }
}
