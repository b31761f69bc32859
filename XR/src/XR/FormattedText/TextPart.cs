using System.Xml.Serialization;

namespace XR.FormattedText
{
    /// <summary>
    /// One part of a formatted text: a heading, an image from the experience package, or a button
    /// (CT_Common.TextPartWebButton).
    /// </summary>
    public abstract class TextPart
    {
    }

    /// <summary>
    /// A top-level heading.
    /// </summary>
    public class TextPartHeaderOne : TextPart
    {
        [XmlText]
        public string Text { get; set; }
    }

    /// <summary>
    /// An image read from the package zip, shown at the given height.
    /// </summary>
    public class TextPartImage : TextPart
    {
        [XmlAttribute("file")]
        public string FileName { get; set; }

        [XmlAttribute("height")]
        public float Height { get; set; }
    }
}
