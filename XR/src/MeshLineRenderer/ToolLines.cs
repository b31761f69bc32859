/*
 * XML root whose Lines element holds one MeshLine per Line child.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace MeshLineRenderer
{
    public class ToolLines
    {
        [XmlArray("Lines"), XmlArrayItem("Line")]
        public List<MeshLine> Lines;
    }
}
