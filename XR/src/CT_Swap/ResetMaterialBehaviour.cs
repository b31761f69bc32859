using UnityEngine;
using UnityEngine.EventSystems;

namespace CT_Swap
{
    /// <summary>
    /// Acts as the parent for the ResetMaterialVMPDesktop class and resets the current material to the original being back to the one that the model was loaded with
    /// </summary>
    public class ResetMaterialBehaviour : MonoBehaviour,
                                            IPointerEnterHandler, 
                                            IPointerExitHandler, 
                                            IPointerClickHandler
    {
        //References to swap manager in the scene
        [SerializeField]
        private SwapManagerBase swapManager = default;

        /// <summary>
        /// Taken from the application manager in Awake, so it must exist before this object wakes.
        /// </summary>
        private TooltipViewModel _tooltipVM;

        //Override function - when pointer enters this image
        public void OnPointerEnter(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.GazeOver(transform.position);

            // The label is fixed, unlike material samples, which show their own material name.
            _tooltipVM.ShowTooltip("Reset material");
        }

        //Override function - when pointer is not on this image
        public void OnPointerExit(PointerEventData eventData)
        {
            _tooltipVM.HideTooltip();
        }

        //Override function - fired when the pointer clicks this image
        public void OnPointerClick(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.Tap(transform.position);

            //calls "reset material" in the SwapMaterialManagerX, where X is the current scene
            swapManager.ResetMaterial();
        }

        /// <summary>
        /// Uses Awake rather than Start so the tooltip is ready before any pointer event can
        /// arrive.
        /// </summary>
        private void Awake()
        {
            _tooltipVM = ApplicationManager.Instance.PointerTooltip;
        }
    }
}
