/*
 * XML-bound record of one animation frame: its num attribute and a location array.
 */
using System.Xml.Serialization;

namespace XR.Animation
{
    public class AnimationFrame
    {
        [XmlAttribute("num")]                   public int FrameNumber { get; set; }
        [XmlAttribute("location")]  public double[] Location { get; set; }
    }
}
