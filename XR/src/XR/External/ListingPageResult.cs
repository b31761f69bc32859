namespace XR.External
{
    /// <summary>
    /// One page of a paged listing: its entries (folders first), the server's total count of files,
    /// the query that asked for it, and any error.
    /// </summary>
    public class ListingPageResult
    {
        public ModelListingSelectable[] Selectables { get; }
        public int TotalCount { get; }
        public BaseListingPageQuery Query { get; }
        public string Error { get; }

        public ListingPageResult(ModelListingSelectable[] selectables, int totalCount, BaseListingPageQuery query, string error)
        {
            Selectables = selectables;
            TotalCount = totalCount;
            Query = query;
            Error = error;
        }

        public ListingPageResult(string error)
        {
            Selectables = new ModelListingSelectable[0];
            Error = error;
        }
    }
}
