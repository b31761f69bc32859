using UnityEngine;

namespace CT_Swap
{
    /// <summary>
    /// Each scene supplies its own subclass; the material and reset buttons talk only to this base
    /// type.
    /// </summary>
    public abstract class SwapManagerBase : MonoBehaviour
    {
        /// <summary>
        /// Closes the swap material UI
        /// </summary>
        public abstract void CloseSwapUI();

        /// <summary>
        /// Swaps the material of the selected nodes in the scene with the passed material
        /// </summary>
        /// <param name="newMaterial"></param>
        public abstract void SwapMaterial(Material newMaterial);

        /// <summary>
        /// Resets the material on the currently selected game objects
        /// </summary>
        public abstract void ResetMaterial();

        /// <summary>
        /// Resets all materials on the currently loaded model
        /// </summary>
        public abstract void ResetAllMaterials();

        /// <summary>
        /// Removes the material instance from the component instance depending upon the currently remaining node selections
        /// </summary>
        /// <param name="instanceId"></param>
        public abstract void RemoveMaterialChanges(int instanceId);
    }
}
