/// <summary>
/// Tri-state toggle value, with Mixed between Off (0) and On (2).
/// </summary>
public enum MixedToggleStateEnum
{
    Off,
    Mixed,
    On
}
