/*
 * Reads an annotation font from XML; the size stays -1 when its attribute is absent.
 */
using System.Xml.Serialization;

namespace XR.Annotations
{
    public class AnnotationFont
    {
        [XmlAttribute("Name")]
        public string Name;
        [XmlAttribute("RGB")]
        public string Colour;
        [XmlAttribute("size")]
        public int Size = -1;
    }
}
