/// <summary>
/// Whether a player position refers to the head or feet.
/// </summary>
public enum PlayerPositioningType
{
    HeadPosition,
    FeetPosition
}
