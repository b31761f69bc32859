/*
 * Maps one Line element of a dimension: type labels, start and end points, a visibility string,
 * and colour given both as one col value and as separate red, green and blue integers.
 */
using System.Xml.Serialization;

namespace SELVOTIA
{
    
    public class PMIDimLine
    {
        [XmlAttribute(AttributeName = "type")]
        public string Type;

        [XmlAttribute(AttributeName = "subType")]
        public string SubType;

        /// <summary>
        /// XmlSerializer reads an array attribute as a whitespace-separated list of floats.
        /// </summary>
        [XmlAttribute(AttributeName = "start")]
        public float[] StartPos;

        [XmlAttribute(AttributeName = "end")]
        public float[] EndPos;

        [XmlAttribute(AttributeName = "vis")]
        public string Visible;

        [XmlAttribute(AttributeName = "col")]
        public float Colour;

        [XmlAttribute(AttributeName = "col_r")]
        public int ColR;

        [XmlAttribute(AttributeName = "col_g")]
        public int ColG;

        [XmlAttribute(AttributeName = "col_b")]
        public int ColB;
    }
}
