/*
 * XML shape of one named custom material and its colour properties.
 */
using System.Xml.Serialization;

public class CustomMaterial
{
    [XmlAttribute("Name")]
    public string MaterialName;

    [XmlElement("Colour")]
    public CustomMaterialProperties MaterialProperties;
}
