/*
 * Scene metadata read from XML. Initialise must run after loading to parse Dimensions into
 * DimensionsVector, which XML ignores.
 */
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

[System.Serializable]
public class WorldSceneMetaData
{
    [XmlElement]
    public string DisplayName = "";

    [XmlElement]
    public string Size = "";

    [XmlElement]
    public string Dimensions;

    [XmlIgnore]
    public Vector3 DimensionsVector;

    public void Initialise()
    {
        DimensionsVector = Dimensions.ToVector3();
    }
}
