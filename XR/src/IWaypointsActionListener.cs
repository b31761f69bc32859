/// <summary>
/// Interface to broadcast up changes over network
/// </summary>
public interface IWaypointsActionListener
{
    void SetActionHandler(IWaypointsActionHandler handler);
    /// <summary>
    /// Inform other clients that save operation was initialised
    /// </summary>
    void NotifySave();

    /// <summary>
    /// Send a segment of the xml file to other clients
    /// </summary>
    void SetWaypointsXMLString(int totalSegments, int segmentIndex, string waypointsXMLString);
}
