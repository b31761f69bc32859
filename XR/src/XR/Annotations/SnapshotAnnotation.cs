/*
 * Maps one snapshot annotation from XML and resolves its position, anchor and font size from
 * alternative sources in priority order.
 */
using System.Xml.Serialization;
using TMPro;
using UnityEngine;

namespace XR.Annotations
{
    public class SnapshotAnnotation
    {
        [XmlAttribute("text")]
        public string Text;

        // Old format uses attribute name "position", new format legacy uses attribute name "Position"
        [XmlAttribute("position")]
        public string Position;

        /// <summary>
        /// XmlSerializer matches attribute names case-sensitively, so this field captures only the
        /// capitalised spelling.
        /// </summary>
        [XmlAttribute("Position")]
        public string PositionLegacy;

        [XmlAttribute()]
        public string Anchor;

        [XmlAttribute()]
        public int Size = -1; // Explicit size from the annotation file, if set higher priority than what is set in the font descriptor

        [XmlElement("font")]
        public AnnotationFont FontDescriptor;

        [XmlElement("boundary")]
        public AnnotationBoundary BoundaryDescriptor;

        [XmlArray("associations")]
        [XmlArrayItem("association")]
        public AnnotationAssociation[] Associations;

        public string GetPositionValue()
        {
            // The lowercase position wins when both are present; an empty string means neither was
            // set.
            if (!string.IsNullOrEmpty(Position))
                return Position;

            if (!string.IsNullOrEmpty(PositionLegacy))
                return PositionLegacy;

            return string.Empty;
        }

        /// <summary>
        /// An explicit Anchor attribute wins; otherwise the first association with a non-empty
        /// AnchorInstancePositionXYZ supplies the value, and an empty string is returned if none
        /// does.
        /// </summary>
        public string GetAnchorPositionValue()
        {
            if (!string.IsNullOrEmpty(Anchor))
                return Anchor;

            if (Associations != null)
            {
                foreach(var association in Associations)
                {
                    if(!string.IsNullOrEmpty(association.AnchorInstancePositionXYZ))
                    {
                        return association.AnchorInstancePositionXYZ;
                    }
                }
            }

            return string.Empty;
        }

        public int GetFontSize()
        {
            // Zero or the -1 default counts as unset: Size -1 with a font size of 12 gives 12, and
            // with no font descriptor gives 16.
            if(Size > 0)
            {
                return Size;
            }
            else if (FontDescriptor != null && FontDescriptor.Size > 0)
                return FontDescriptor.Size;

            return 16;
        }
    }
}
