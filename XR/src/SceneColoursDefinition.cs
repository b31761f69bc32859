/*
 * An asset holding a base and grid colour pair that can also be stored as XML. XmlSerializer skips
 * the Color fields, so PrepareForXMLSerialization copies them into the Base and Grid strings
 * before saving, and InitialiseAfterDeserialization parses them back after loading.
 */
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

[CreateAssetMenu(fileName = "SceneColoursDefinition", menuName = "Solrelia/Scene Colours")]
public class SceneColoursDefinition : ScriptableObject
{
    [XmlIgnore] public Color BaseColor = Color.black;
    [XmlElement] public string Base;
    [XmlIgnore] public Color GridColor = Color.white;
    [XmlElement] public string Grid;

    public bool IsCustom;

    public SceneColoursDefinition() {}

    public SceneColoursDefinition(Color baseColor, Color gridColor, bool isCustom = false)
    {
        BaseColor = baseColor;
        GridColor = gridColor;
        IsCustom = isCustom;
    }

    // Call before saving this asset
    public void PrepareForXMLSerialization()
    {
        Base = BaseColor.ToRGBAString();
        Grid = GridColor.ToRGBAString();
    }

    // Called after is has been deserialised from the cache
    public void InitialiseAfterDeserialization()
    {
        // Until this runs, loaded definitions keep the black base and white grid defaults.
        BaseColor = Base.ToColor();
        GridColor = Grid.ToColor();
    }
}
