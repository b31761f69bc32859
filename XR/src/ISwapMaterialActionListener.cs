using UnityEngine;

/// <summary>
/// Interface for broadcasting material methods across the network
/// </summary>
public interface ISwapMaterialActionListener
{

    void SetActionHandler(ISwapMaterialActionHandler handler);

    void ResetMaterials();

    void ResetMaterial(string path, int selectionMode);

    void SelectModel(string path, int selectionMode);

    /// <summary>
    /// Takes a Material; the handler receives it serialised as a property string.
    /// </summary>
    void ChangeMaterial(int instanceId, string pathName, int mode, Material material);

    /// <summary>
    /// When a differenct configuration is changed we need to send the index of the corresponding
    /// product structure update method
    /// </summary>
    /// <param name="index"></param>
    void ChangeConfiguration(int index);

    /// <summary>
    /// Drops every material change recorded for this instance.
    /// </summary>
    void RemoveMaterialChanges(int instanceId);
}
