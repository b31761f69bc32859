/*
 * Listing query that passes every parameter to its base and only changes which page type it
 * reports for the current view mode.
 */
using System;
using XR.ModelSelect;

namespace XR.External
{
    public class ListingPageQuery : BaseListingPageQuery
    {

        public ListingPageQuery(
            EDataViewMode mode,
            int pageOffset,
            int pageSize,
            SortType sort,
            bool hideCommon,
            string searchTerm,
            Guid? folderGuid,
            BaseSelectModelViewModel requester) : base(mode, pageOffset, pageSize, sort, hideCommon, searchTerm, folderGuid, requester)
        {
        }
        /// <summary>
        /// Guides maps to ListingPageGuides and Panoramics maps to ListingPagePanoramics; every
        /// other mode keeps the base type.
        /// </summary>
        public override Type GetPageType()
        {
            switch (Mode)
            {
                case EDataViewMode.Guides:
                    return typeof(ListingPageGuides);
                case EDataViewMode.Panoramics:
                    return typeof(ListingPagePanoramics);
                default:
                    return base.GetPageType();
            }

        }
    }    
}
