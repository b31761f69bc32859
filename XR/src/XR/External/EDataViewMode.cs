/*
 * Data listing views numbered 0 to 12, running from CAD files and guides to Caldedor and outputs.
 */
namespace XR.External
{
    public enum EDataViewMode
    {
        None = 0,
        CADFiles = 1,
        Guides = 2,
        Panoramics = 3,
        Experiences = 4,
        Libraries = 5,
        Loaded = 6,
        Recent = 7,
        Scenery = 8,
        Points = 9,
        Posed = 10,
        Caldedor = 11,
        Outputs = 12
    }
}
