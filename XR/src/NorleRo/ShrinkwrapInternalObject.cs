/*
 * Holds one entry read from XML attributes: an object's name and its parent's name, which together
 * identify that object in the scene.
 */
using System.Xml.Serialization;

namespace NorleRo
{
    public class ShrinkwrapInternalObject
    {
        [XmlAttribute("Parent")]
        public string   Parent;

        [XmlAttribute("Name")]
        public string   Name;

        public void SetParent(string parent)
        {
            Parent = parent;
        }

        public void SetName(string name)
        { 
            Name = name;
        }
    }
}
