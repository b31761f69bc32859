/*
 * Sort orders by name, date or size, each ascending or descending.
 */
namespace XR.External
{
    public enum SortType
    {
        NameAsc,
        NameDes,
        DateAsc,
        DateDes,
        SizeAsc,
        SizeDes
    }
}
