using XR.External;

namespace XR.ModelSelect
{
  ///-Sorter class for CAD Files, sorted via sort enum provided in constructor
  public class CADFileSorter : BaseCADFileSorter
  {
    ///-Constructor
    ///-CALLED EXTERNALLY
    public CADFileSorter(SortType sortType = SortType.NameAsc) : base(sortType) { }
  }
}
