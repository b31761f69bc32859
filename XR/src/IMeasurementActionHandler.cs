using XRServer;

/// <summary>
/// Interface to recieve incoming Measurement network events from host
/// </summary>
public interface IMeasurementActionHandler
{
    void SetActiveState(bool isActive);
    /// <summary>
    /// Positions arrive as string-encoded vectors, so both ends must agree on the text format.
    /// </summary>
    void MeasurementPointToPoint(int instanceId, StringVector3Struct[] positionStructs);
    void MeasurementOffset(int instanceId, StringVector3Struct[] positionStructs);
    /// <summary>
    /// Point-to-floor and position measures carry a single point, not an array.
    /// </summary>
    void MeasurementPointToFloor(int instanceId, StringVector3Struct positionStruct);
    void MeasurementPosition(int instanceId, StringVector3Struct positionStruct);
}
