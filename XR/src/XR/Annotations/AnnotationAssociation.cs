/*
 * Holds one annotation's link to a model instance, read from two XML attributes as strings.
 */
using System.Xml.Serialization;

namespace XR.Annotations
{
    public class AnnotationAssociation
    {
        [XmlAttribute("anchor_instance_name")]
        public string AnchorInstanceName;
        [XmlAttribute("anchor_instance_xyz")]
        public string AnchorInstancePositionXYZ;
    }
}
