using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// A named rendering property of a model or experience, such as its axis rotation.
    /// </summary>
    public class RendererRecommendation
    {
        [XmlAttribute] public string Name;

        [XmlAttribute] public string Value;
    }
}
