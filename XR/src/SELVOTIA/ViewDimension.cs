using System.Xml.Serialization;

using UnityEngine;

namespace SELVOTIA
{
    /// <summary>
    /// Structure for a view dimension reference
    /// </summary>
    public struct ViewDimension
    {
        /// <summary>
        /// The name "id" in the attribute is the key in the XML; the field name does not affect it.
        /// </summary>
        [XmlAttribute("id")]
        public int id;
    }
}
