/*
 * Carries an annotation's leader line settings as raw XML attribute strings: anchor, thickness,
 * style and colour.
 */
using System.Xml.Serialization;

namespace XR.Annotations
{
    public class AnnotationAssociationLeader
    {
        [XmlAttribute("anchor")]
        public string AnchorPosition;
        [XmlAttribute("thickness")]
        public string LineThickness;
        [XmlAttribute("style")]
        public string Style;
        [XmlAttribute("RGB")]
        public string Colour;
    }
}
