/*
 * Material swap operations: reset all or one, change material or configuration, or remove changes.
 */
namespace XR.General
{
    public enum SwapMaterialType
    {
        None,
        ResetMaterials,
        ResetMaterial,
        ChangeMaterial,
        ChangeConfiguration,
        RemoveChanges
    }
}
