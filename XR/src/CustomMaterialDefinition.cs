/*
 * XML model for a CustomMaterials list. Each Material element carries a Name attribute and a
 * Colour element, whose attributes hold the RGBA channels and the smoothness and metallic values.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

[XmlRoot("CustomMaterials")]
public class CustomMaterialDefinition
{
    /// <summary>
    /// Each Material element becomes one list item.
    /// </summary>
    [XmlElement("Material")]
    public List<CustomMaterial> Materials;
}
/// <summary>
/// Base material properties replacing base color, roughness and metallic properties
/// </summary>
public class CustomMaterialProperties
{
    [XmlAttribute("Smoothness")]
    public float Smoothness;
    [XmlAttribute("Metallic")]
    public float Metallic;
    [XmlAttribute("Alpha")]
    public float Alpha;
    [XmlAttribute("Blue")]
    public float Blue;
    [XmlAttribute("Green")]
    public float Green;
    [XmlAttribute("Red")]
    public float Red;
}
