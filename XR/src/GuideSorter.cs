/*
 * Orders Guide objects for a non-generic sort by name, modified date or file size, ascending or
 * descending, based on the SortType given to the constructor.
 */
using System.Collections;
using XR.External;

public class GuideSorter : IComparer
{
    private SortType _sortType;

    public GuideSorter(SortType sortType)
    {
        _sortType = sortType;
    }

    /// <summary>
    /// Both arguments are cast to Guide, so any other type throws. Descending orders swap the
    /// operands instead of negating the result. An unrecognised SortType returns 0, so every pair
    /// compares as equal.
    /// </summary>
    public virtual int Compare(object x, object y)
    {
        switch (_sortType)
        {
            case SortType.NameAsc:
                return ((Guide)x).Name.CompareTo(((Guide)y).Name);
            case SortType.NameDes:
                return ((Guide)y).Name.CompareTo(((Guide)x).Name);
            case SortType.DateAsc:
                return ((Guide)x).ModifiedDate.CompareTo(((Guide)y).ModifiedDate);
            case SortType.DateDes:
                return ((Guide)y).ModifiedDate.CompareTo(((Guide)x).ModifiedDate);
            case SortType.SizeAsc:
                return ((Guide)x).FileSize.CompareTo(((Guide)y).FileSize);
            case SortType.SizeDes:
                return ((Guide)y).FileSize.CompareTo(((Guide)x).FileSize);
            default:
                return 0;
        }
    }
}
