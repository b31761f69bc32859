using System.Collections.Generic;
using System.Xml.Serialization;

namespace XR.MetaData
{
    /// <summary>
    /// A data container to hold categories
    /// </summary>
    [XmlRoot("Data")]
    public class ItemData
    {
        //Name of dataset
        [XmlAttribute]
        public string name;

        //A bucket to hold categories as a list
        [XmlElement("Category")]
        public List<ItemCategory> categories;

        public ItemData()
        {
        }

        public ItemData(ItemData original)
        {
            name = original.name;
            // This is a shallow copy: the list is new, but the ItemCategory objects are shared.
            // Null categories throw here.
            categories = new List<ItemCategory>(original.categories);
        }
    }
}
