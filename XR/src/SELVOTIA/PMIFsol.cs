/*
 * Maps an Fsol element of a dimension. It holds string identifiers, a visibility string and an
 * integer colour, with mesh data read from repeated v, vn and f children into vertex, normal and
 * face lists.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SELVOTIA
{
    public class PMIFsol
    {
        [XmlAttribute("id")]
        public string ID;

        [XmlAttribute("type")]
        public string Type;

        [XmlAttribute("subtype")]
        public string SubType;

        [XmlAttribute("fsolId")]
        public string FsolID;

        [XmlAttribute("vis")]
        public string Visible;

        [XmlAttribute("col")]
        public int Colour;


        [XmlElement(ElementName = "v")]
        public List<PMIFsolVertices> Vertices;

        [XmlElement(ElementName = "vn")]
        public List<PMIFsolNormals> Normals;

        [XmlElement(ElementName = "f")]
        public List<PMIFsolFaces> Faces;
    }
}
