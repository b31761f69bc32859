using System.Collections.Generic;
using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// A page of a paged listing as the server writes it; Total is the number of entries of the
    /// whole listing.
    /// </summary>
    public abstract class BaseSelectablesPage
    {
        [XmlAttribute] public int Total;

        public abstract List<ModelListingSelectable> GetSelectables();
    }

    /// <summary>
    /// A page of CAD files.
    /// </summary>
    [XmlRoot("ArrayOfCADFile")]
    public class ListingPageCADFiles : BaseSelectablesPage
    {
        [XmlElement("CADFile")] public List<CADFile> CADFiles = new List<CADFile>();

        public override List<ModelListingSelectable> GetSelectables()
        {
            return CADFiles.ConvertAll<ModelListingSelectable>(cadFile => cadFile);
        }
    }
}
