/*
 * Deserialization target for one page of the panoramic listing: each _360ViewerFiles element under
 * ArrayOf360ViewerFiles goes into Panoramics, and GetSelectables returns them as listing
 * selectables.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using XR.ModelSelect;
using XR.General;

namespace XR.External
{
    [XmlRoot("ArrayOf360ViewerFiles")]
    public class ListingPagePanoramics : BaseSelectablesPage
    {
        [XmlElement("_360ViewerFiles")] public List<PanoramicFile> Panoramics;

        public override List<ModelListingSelectable> GetSelectables()
        {
            return Panoramics.ConvertAll<ModelListingSelectable>(panoramic => panoramic);
        }
    }
}
