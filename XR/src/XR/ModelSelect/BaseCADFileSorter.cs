using System;
using System.Collections;
using XR.External;

namespace XR.ModelSelect
{
  ///-Sorter class for CAD Files, sorted via sort enum provided in constructor
  public class BaseCADFileSorter : IComparer
  {
    //---Variables---
    ///-Current sort type
    private SortType _sortType;

    //---Functions---
    ///-Constructor
    ///-CALLED EXTERNALLY
    public BaseCADFileSorter(SortType sortType) { _sortType = sortType; }

    ///-Comparison function implementation for IComparer interface
    ///-CALLED EXTERNALLY
    public virtual int Compare(object x, object y)
    {
      switch (_sortType)
      {
        case (SortType.NameAsc):
          return string.Compare(((BaseCADFile)x).Name, ((BaseCADFile)y).Name);
        case (SortType.NameDes):
          return string.Compare(((BaseCADFile)y).Name, ((BaseCADFile)x).Name);
        case (SortType.DateAsc):
          return (((BaseCADFile)x).ModifiedDate).CompareTo(((BaseCADFile)y).ModifiedDate);
        case (SortType.DateDes):
          return (((BaseCADFile)y).ModifiedDate).CompareTo(((BaseCADFile)x).ModifiedDate);
        case (SortType.SizeAsc):
          return (((BaseCADFile)x).FileSize).CompareTo(((BaseCADFile)y).FileSize);
        case (SortType.SizeDes):
          return (((BaseCADFile)y).FileSize).CompareTo(((BaseCADFile)x).FileSize);
        default:
          return 0;
      }
    }
  }
}
