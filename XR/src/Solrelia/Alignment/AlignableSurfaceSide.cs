/*
 * Six box faces, positive and negative on each axis, numbered 0 to 5.
 */
namespace Solrelia.Alignment
{
    public enum AlignableSurfaceSide
    {
        PosX = 0,
        NegX = 1,
        PosY = 2,
        NegY = 3,
        PosZ = 4,
        NegZ = 5
    }
}
