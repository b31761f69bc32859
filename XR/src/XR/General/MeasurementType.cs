/*
 * Measurement kinds: point to point, offset, floor or position, with None as 0.
 */
namespace XR.General
{
    public enum MeasurementType
    { 
        None = 0,
        PointToPoint = 1,
        Offset = 2,
        Floor = 3,
        Position = 4
    }
}
