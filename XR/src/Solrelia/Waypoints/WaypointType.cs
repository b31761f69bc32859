/*
 * Whether a waypoint marks a view position or a feet position.
 */
namespace Solrelia.Waypoints
{
    public enum WaypointType
    {
        ViewPosition = 0,
        FeetPosition = 1,
        Undefined = 2
    }
}
