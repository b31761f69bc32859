/*
 * Holds one line as read through XmlSerializer, keeping shape, colour and positions as strings.
 * The read-only properties turn them into a LineType, a Color and Vector3 points on every access.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeshLineRenderer
{
    using System.Xml.Serialization;
    using XR.Utility;

    public class MeshLine
    {
        [XmlElement("InstanceID")]
        public int InstanceId;
        [XmlElement("Shape")]
        public string LineTypeString;
        [XmlElement("Width")]
        public float Width;
        [XmlElement("Colour")]
        public string ColourString;
        [XmlElement("LineEndSegment")]
        public bool EndSegment;
        [XmlArray("Positions"), XmlArrayItem("Position")]
        public List<string> PositionStrings;

        public LineType LineType
        {
            get
            {
                // Matching is exact and case-sensitive, so null or any unlisted name such as
                // "triangle" falls through to FlatRibbon.
                switch(LineTypeString)
                {
                    case "Triangle":
                        return LineType.Triangle;
                    case "Square":
                        return LineType.Square;
                    case "Circle":
                        return LineType.Circle;
                    default:
                    case "FlatRibbon":
                        return LineType.FlatRibbon;
                }
            }
        }

        public Color LineColour => ColourString.ToColor();

        [XmlIgnore]
        public List<Vector3> LinePositions
        {
            get
            {
                // Builds a new list on each read, one point per string in the same order, so edits
                // to the returned list are not kept. PositionStrings must be non-null.
                List<Vector3> tempPositions = new List<Vector3>();
                foreach(string positionsString in PositionStrings)
                {
                    tempPositions.Add(positionsString.ToVector3());
                }
                return tempPositions;
            }
        }
    }
}
