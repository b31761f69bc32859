/*
 * Where a layout came from: a client save, an extract utility, or unknown.
 */
namespace Tallafen.ProductionLayout
{
    public enum LayoutSourceType
    {
        UnknownSource = 0,
        XRClientSave = 1,
        ExtractTopLevelUtility = 2
    }
}
