/// <summary>
/// Kinds of minimap markers: player, host, user, pin, waypoint or undefined.
/// </summary>
public enum MinimapElementType
{
    Player,
    CollaborationHost,
    CollaborationUser,
    Pin,
    Waypoint,
    Undefined
}
