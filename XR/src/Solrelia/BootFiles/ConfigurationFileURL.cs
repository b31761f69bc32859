/*
 * One URL entry from the config file, read from the Name and Description attributes; XmlSerializer
 * needs the empty constructor.
 */
using System.Xml.Serialization;

namespace Solrelia.BootFiles
{
    public class ConfigurationFileURL
    {
        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public string Description;

        public ConfigurationFileURL()
        {

        }

        public ConfigurationFileURL(string name, string description)
        {
            Name = name;
            Description = description;
        }
    }
}
