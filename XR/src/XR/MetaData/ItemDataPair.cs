using System.Xml.Serialization;

namespace XR.MetaData
{
    /// <summary>
    /// A data container to hold single key/value pairings for meta data
    /// </summary>
    public class ItemDataPair
    {
        /// <summary>
        /// In XML this is the key attribute, and the element text is the value.
        /// </summary>
        [XmlAttribute]
        public string name;

        /// <summary>
        /// This maps the element's inner text to the value.
        /// </summary>
        [XmlText]
        public string item;
    }
}
