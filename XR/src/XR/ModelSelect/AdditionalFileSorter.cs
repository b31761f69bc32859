using System;
using System.Collections;
using XR.External;

namespace XR.ModelSelect
{
  ///-Sorter class for a model's additional files (experiences and outputs), sorted via sort enum provided in constructor
  public class AdditionalFileSorter : IComparer
  {
    //---Variables---
    ///-Current sort type
    private SortType _sortType;

    //---Functions---
    ///-Constructor
    ///-CALLED EXTERNALLY
    public AdditionalFileSorter(SortType sortType) { _sortType = sortType; }

    ///-Comparison function implementation for IComparer interface
    ///-CALLED EXTERNALLY
    public virtual int Compare(object x, object y)
    {
      switch (_sortType)
      {
        case (SortType.NameAsc):
          return string.Compare(((ModelAdditionalFile)x).Name, ((ModelAdditionalFile)y).Name);
        case (SortType.NameDes):
          return string.Compare(((ModelAdditionalFile)y).Name, ((ModelAdditionalFile)x).Name);
        case (SortType.DateAsc):
          return (((ModelAdditionalFile)x).ModifiedDate).CompareTo(((ModelAdditionalFile)y).ModifiedDate);
        case (SortType.DateDes):
          return (((ModelAdditionalFile)y).ModifiedDate).CompareTo(((ModelAdditionalFile)x).ModifiedDate);
        case (SortType.SizeAsc):
          return (((ModelAdditionalFile)x).FileSize).CompareTo(((ModelAdditionalFile)y).FileSize);
        case (SortType.SizeDes):
          return (((ModelAdditionalFile)y).FileSize).CompareTo(((ModelAdditionalFile)x).FileSize);
        default:
          return 0;
      }
    }
  }
}
