/*
 * Maps an annotation boundary from XML. Shape and alignment are attributes on the boundary itself,
 * while edge and fill are nested elements whose settings are all kept as unparsed strings.
 */
using System.Xml.Serialization;

namespace XR.Annotations
{
    public class AnnotationBoundary
    {
        [XmlAttribute("shape")]
        public string ShapeType;
        [XmlAttribute("horizontal_alignment")]
        public string HorizontalAlignmentMode;
        [XmlAttribute("vertical_alignment")]
        public string VerticalAlignmentMode;

        [XmlElement("edge")]
        public AnnotationBoundaryEdge EdgeDefinition;
        [XmlElement("fill")]
        public AnnotationBoundaryFill FillDefinition;
    }

    public class AnnotationBoundaryEdge
    {
        [XmlAttribute("RGB")]
        public string Colour;
        [XmlAttribute("style")]
        public string LineStyle;
        [XmlAttribute("thickness")]
        public string LineThickness;
    }

    public class AnnotationBoundaryFill
    {
        [XmlAttribute("RGB")]
        public string Colour;
        [XmlAttribute("style")]
        public string Style;
        [XmlAttribute("bitmap")]
        public string BitmapFilePath;
        /// <summary>
        /// This value is kept as text and is not converted or range-checked here, so any numeric
        /// parsing is left to whoever reads it.
        /// </summary>
        [XmlAttribute("opacity")]
        public string Opacity01;
    }
}
