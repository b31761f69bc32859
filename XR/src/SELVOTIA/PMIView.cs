/*
 * Maps a View3D element: a named view with origin, axes, scale, clipping, extents and camera
 * target, kept as raw strings or floats, plus its Dimension children and DimId references.
 * SanitizeElement marks a view for removal when it references no dimensions, and the owning part
 * or definition drops it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SELVOTIA
{
    public class PMIView: PMIElement
    {
        [XmlAttribute(AttributeName = "id")]
        public int ID;

        [XmlAttribute("viewName")]
        public string ViewName;

        [XmlAttribute("usage")]
        public string Usage;

        [XmlAttribute("origin")]
        public string Origin;

        [XmlAttribute("xVex")]
        public string XVex;

        [XmlAttribute("yVex")]
        public string YVex;

        [XmlAttribute("autofit")]
        public string AutoFit;

        [XmlAttribute("scale")]
        public float Scale;

        [XmlAttribute("zclip")]
        public float ZClip;

        [XmlAttribute("zmin")]
        public float ZMin;

        [XmlAttribute("zmax")]
        public float ZMax;

        [XmlAttribute("perspective")]
        public string perspective;

        [XmlAttribute("pdist")]
        public float PDist;

        [XmlAttribute("xmin")]
        public float XMin;

        [XmlAttribute("xmax")]
        public float XMax;

        [XmlAttribute("ymin")]
        public float YMin;

        [XmlAttribute("ymax")]
        public float YMax;

        [XmlAttribute("cameraTarget")]
        public string CameraTarget;

        [XmlElement("Dimension")]
        public List<PMIDimension> Dimensions;

        /// <summary>
        /// DimId references; only their count decides whether the view is kept, and Dimensions is
        /// not checked.
        /// </summary>
        [XmlElement("DimId")]
        public List<ViewDimension> ViewDimensions;

        public override bool SanitizeElement()
        {
            bool shouldBeRemoved = false;

            if (ViewDimensions.Count == 0)
            {
                shouldBeRemoved = true;
            }

            return shouldBeRemoved;
        }
    }
}
