/// <summary>
/// Enum backing the component reset mode.
/// </summary>
public enum ResetComponentMode
{
    /// <summary>
    /// Resets the orientation of the component
    /// </summary>
    ResetOrientation,
    /// <summary>
    /// Moves the component to its target position
    /// </summary>
    ResetPosition,
    /// <summary>
    /// Does both reseting the orientation and position of the component.
    /// </summary>
    ResetOrientationAndPosition
}
