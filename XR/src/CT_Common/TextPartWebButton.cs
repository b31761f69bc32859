/*
 * Extends a formatted-text part with a label and a response string, both mapped to XML attributes
 * by XmlSerializer.
 */
using System.Xml.Serialization;
using XR.FormattedText;

namespace CT_Common
{
    public class TextPartWebButton: TextPart
    {
        [XmlAttribute("label")]
        public string Label
        {
            get;
            set;
        }

        [XmlAttribute("response")]
        public string Response
        {
            get;
            set;
        }
    }
}
