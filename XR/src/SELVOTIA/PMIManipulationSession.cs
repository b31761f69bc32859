using System.Xml.Serialization;

using UnityEngine;

namespace SELVOTIA
{
    /// <summary>
    /// Structure for the three vertex indices of a mesh triangle
    /// </summary>
    public struct PMIFsolFaces
    {
        /// <summary>
        /// The XML attribute names come from these strings, not from the field names. Renaming a
        /// field keeps the format, while changing a string breaks existing files.
        /// </summary>
        [XmlAttribute("p1")]
        public int P1;
        [XmlAttribute("p2")]
        public int P2;
        [XmlAttribute("p3")]
        public int P3;
    }

    /// <summary>
    /// Structure for a normal direction
    /// </summary>
    public struct PMIFsolNormals
    {
        /// <summary>
        /// The normal is read from x, y and z attributes; the format does not require it to be unit
        /// length.
        /// </summary>
        [XmlAttribute("x")]
        public float X;
        [XmlAttribute("y")]
        public float Y;
        [XmlAttribute("z")]
        public float Z;
    }

    /// <summary>
    /// Structure for a vertex position
    /// </summary>
    public struct PMIFsolVertices
    {
        /// <summary>
        /// The vertex position comes from x, y and z attributes and is kept in floats.
        /// </summary>
        [XmlAttribute("x")]
        public float X;
        [XmlAttribute("y")]
        public float Y;
        [XmlAttribute("z")]
        public float Z;
    }
}
