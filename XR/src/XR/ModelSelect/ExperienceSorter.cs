using System;
using System.Collections;
using XR.External;

namespace XR.ModelSelect
{
  ///-Sorter class for Experiences, sorted via sort enum provided in constructor
  public class ExperienceSorter : IComparer
  {
    //---Variables---
    ///-Current sort type
    private SortType _sortType;

    //---Functions---
    ///-Constructor
    ///-CALLED EXTERNALLY
    public ExperienceSorter(SortType sortType) { _sortType = sortType; }

    ///-Comparison function implementation for IComparer interface
    ///-CALLED EXTERNALLY
    public virtual int Compare(object x, object y)
    {
      switch (_sortType)
      {
        case (SortType.NameAsc):
          // Compare casts both arguments to Experience, so an array of any other type throws
          // InvalidCastException.
          return (((Experience)x).Name).CompareTo(((Experience)y).Name);
        case (SortType.NameDes):
          // Descending orders swap the operands rather than negating the result.
          return (((Experience)y).Name).CompareTo(((Experience)x).Name);
        case (SortType.DateAsc):
          return (((Experience)x).ModifiedDate).CompareTo(((Experience)y).ModifiedDate);
        case (SortType.DateDes):
          return (((Experience)y).ModifiedDate).CompareTo(((Experience)x).ModifiedDate);
        case (SortType.SizeAsc):
          return (((Experience)x).FileSize).CompareTo(((Experience)y).FileSize);
        case (SortType.SizeDes):
          return (((Experience)y).FileSize).CompareTo(((Experience)x).FileSize);
        default:
          // Unknown sort types report every pair equal, leaving order to the sorting algorithm.
          return 0;
      }
    }
  }
}
