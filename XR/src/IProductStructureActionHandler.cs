/// <summary>
/// Interface to communicate with the main systems concerning hiding or showing components
/// </summary>
public interface IProductStructureActionHandler
{
    /// <summary>
    /// Used to disable non-host client inputs to prevent them from trying to execute methods on the productstructure
    /// and causing local errors when productstructure is not present.
    /// </summary>
    /// <param name="isActive"></param>
    void SetActiveState(bool isActive);

    /// <summary>
    /// Called once the late-join state has been applied, so normal updates can resume.
    /// </summary>
    void ProcessedLateJoinState();

    void SetOutlineState(int instanceId, string path, bool visibility);

    /// <summary>
    /// The colour arrives as a string, whereas the listener side takes a Color, so it is encoded
    /// before sending.
    /// </summary>
    void SetOutlineColour(int instanceId, string path, string colourProperties);
}
