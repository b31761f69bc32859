/*
 * Names four line shapes, from a flat ribbon to a circle.
 */
namespace MeshLineRenderer
{
    public enum LineType
    {
        FlatRibbon, Triangle, Square, Circle
    }
}
