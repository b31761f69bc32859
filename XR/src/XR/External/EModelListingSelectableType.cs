/*
 * Kinds of selectable item in a model listing, numbered 0 to 6.
 */
namespace XR.External
{
    public enum EModelListingSelectableType
    {
        None = 0,
        ProjectFolder = 1,
        CADFile = 2,
        Guide = 3,
        Panoramic = 4,
        Experience = 5,
        Output = 6,
    }
}
