/*
 * Waypoint feature status: experience present or absent, feature off, or an experience error.
 */
namespace Solrelia.Waypoints
{
    public enum WaypointsAvailabilityState
    {
        HasExperience = 0,
        NoExperience = 1,
        FeatureDisabled = 2,
        ExperienceError = 3,
        Undefined = 4
    }
}
