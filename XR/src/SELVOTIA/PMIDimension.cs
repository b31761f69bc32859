/*
 * Maps a Dimension element, found under the definition, a part or a view. It holds identifying
 * attributes, a graphics count, and its Line and Fsol children, which appear directly under the
 * element with no wrapping element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace SELVOTIA
{
    public class PMIDimension: PMIElement
    {
        [XmlAttribute(AttributeName = "id")]
        public int ID;

        [XmlAttribute(AttributeName = "type")]
        public string Type;

        [XmlAttribute(AttributeName = "subType")]
        public string SubType;

        [XmlAttribute(AttributeName = "ngraphics")]
        public int NGraphics;

        [XmlAttribute(AttributeName = "tag")]
        public string Tag;


        [XmlElement(ElementName = "Line")]
        public List<PMIDimLine> DimensionLines;

        [XmlElement(ElementName = "Fsol")]
        public List<PMIFsol> Fsols;

        
    }
}
