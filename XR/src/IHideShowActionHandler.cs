/// <summary>
/// Receives per-instance visibility changes and show-all, and can be switched active or inactive.
/// </summary>
public interface IHideShowActionHandler
{
   
    void SetActiveState(bool isActive);

    void SetInstanceVisibility(int instanceId, bool visibility, string instanceName);

    void ShowAllInstances();
}
