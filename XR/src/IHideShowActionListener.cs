/// <summary>
/// Interface to communicate with the main systems concerning hiding or showing components
/// </summary>
public interface IHideShowActionListener 
{
    void SetActionHandler(IHideShowActionHandler handler);

    /// <summary>
    /// The name travels with the id so the receiver has a readable label alongside the instance.
    /// </summary>
    void SetInstanceVisibility(int instanceId, bool visibility, string instanceName);

    void ShowAllInstances();
}
