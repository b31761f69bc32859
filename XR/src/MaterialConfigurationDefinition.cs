/*
 * XML model of a saved material configuration. The root Configuration wraps a name and repeated
 * Material elements; each holds a colour, metallic and smoothness values, and AppliedLocation
 * elements that name an instance and a part.
 */
using System.Xml.Serialization;
using UnityEngine;

[XmlRoot("Configuration")]
public class MaterialConfigurationDefinition
{
    public ConfigurationDefinition ConfigurationDefinition;
}

public class ConfigurationDefinition
{
    public string ConfigurationName;

    [XmlElement("Material")]
    public MaterialChange[] materialChanges;
}

public class MaterialChange
{
    public string Name;
    /// <summary>
    /// Serialized through Color's public r, g, b and a fields.
    /// </summary>
    public Color MaterialColour;
    public float Metallic;
    public float Smoothness;

    [XmlElement("AppliedLocations")]
    public MaterialAppliedLocations materialAppliedLocations;
}

public class MaterialAppliedLocations
{
    [XmlElement("AppliedLocation")]
    public MaterialAppliedLocation[] materialAppliedLocations;
}

public class MaterialAppliedLocation
{
    public string InstanceName;
    public string PartName;
}
