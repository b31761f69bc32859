using System.Collections.Generic;
using System.Xml.Serialization;

namespace XR.MetaData
{
    /// <summary>
    /// A data container to hold name key/value pairs
    /// </summary>
    public class ItemCategory
    {
        //Name of category
        [XmlAttribute]
        public string name;

        [XmlElement("Item")] 
        public List<ItemDataPair> items;
    }
}
