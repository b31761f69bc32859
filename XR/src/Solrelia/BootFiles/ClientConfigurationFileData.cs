/*
 * Adds the emulated height settings to the base client config with the same sentinels: empty text
 * or -1 means unset, and either setting, when present, counts toward HasConfigSettings.
 */
using System.Xml.Serialization;

namespace Solrelia.BootFiles
{
    public class ClientConfigurationFileData : BaseClientConfigurationFileData
    {
        [XmlElement]
        public string EmulatedHeightAsMetres;

        [XmlElement]
        public float EmulatedHeightValue = -1f;

        public bool HasEmulatedHeightAsMetresSetting => !string.IsNullOrEmpty(EmulatedHeightAsMetres);

        public bool HasEmulatedHeightValue => !(EmulatedHeightValue == -1f);

        public override bool HasConfigSettings => base.HasConfigSettings || HasEmulatedHeightAsMetresSetting || HasEmulatedHeightValue;
    }
}
