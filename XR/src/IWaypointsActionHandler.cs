/// <summary>
/// Interface to communicate incoming edit messages from host
/// </summary>
public interface IWaypointsActionHandler
{
    void SetActiveState(bool isActive);

    /// <summary>
    /// Define the incoming action
    /// </summary>
    void RecieveWaypointsSavedNotification();

    /// <summary>
    /// Define the incoming action
    /// </summary>
    /// <param name="waypointsXMLString"></param>
    void RecieveWaypointsXMLString(string waypointsXMLString);

    /// <summary>
    /// Define the incoming action
    /// </summary>
    /// <param name="totalSegments"></param>
    /// <param name="segmentIndex"></param>
    /// <param name="waypointsXMLString"></param>
    void RecieveWaypointsXMLStringSegment(int totalSegments, int segmentIndex, string waypointsXMLString);
}
