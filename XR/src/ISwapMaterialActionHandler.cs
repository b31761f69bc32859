/// <summary>
/// Interface to recieve incoming material network events from host
/// </summary>
public interface ISwapMaterialActionHandler
{
    void SetActiveState(bool isActive);

    void ResetMaterials();

    /// <summary>
    /// The mode is the selection mode given to the listener's ResetMaterial.
    /// </summary>
    void ResetMaterial(string pathName, int mode);

    /// <summary>
    /// The material crosses the network as a property string, not as a Material reference.
    /// </summary>
    void ChangeMaterial(string pathName, int mode, string materialProperties);

    void ChangeConfiguration(int index);

    void ProcessedLateJoinState();
}
