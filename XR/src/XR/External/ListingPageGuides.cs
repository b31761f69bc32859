/*
 * Deserialization target for one page of the guide listing: each Guide element under an
 * ArrayOfGuide root goes into Guides, and GetSelectables returns them as listing selectables.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using XR.ModelSelect;
using XR.General;

namespace XR.External
{
    [XmlRoot("ArrayOfGuide")]
    public class ListingPageGuides : BaseSelectablesPage
    {
        [XmlElement("Guide")] public List<Guide> Guides;

        public override List<ModelListingSelectable> GetSelectables()
        {
            return Guides.ConvertAll<ModelListingSelectable>(guide => guide);
        }
    }
}
