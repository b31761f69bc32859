using UnityEngine;
using UnityEngine.EventSystems;

namespace CT_Swap
{
    /// <summary>
    /// Stores the gameObject containing the material and acts as as the parent class for the SwapMaterialVMPDesktop
    /// </summary>
    public class SampleMaterialBehaviour : MonoBehaviour,
                                            IPointerEnterHandler,
                                            IPointerExitHandler,
                                            IPointerClickHandler
    {
        /// <summary>
        /// The renderer whose shared material is shown on this sample and copied when the sample is
        /// picked.
        /// </summary>
        [SerializeField]
        private Renderer _renderer = null;

        //Reference to the swapMaterialsViewModel in the scene
        [SerializeField]
        private SwapMaterialsViewModel swapMaterialsVM = default;

        /// <summary>
        /// Fetched lazily in Initialize so SetMaterial can run before Awake and still find the
        /// tooltip manager.
        /// </summary>
        TooltipManagerDesktop _tooltipVM;

        bool _initialized = false;

        public void Disable()
        {
            gameObject.SetActive(false);
        }

        //Override function - fired when the pointer clicks this image
        public void OnPointerClick(PointerEventData eventData)
        {
            // Plays the tap sound at this button's world position before the selection is
            // forwarded.
            AudioFeedbackManager.Instance.Tap(transform.position);

            //forward the call to the manager class
            swapMaterialsVM.SelectMaterial(new Material(_renderer.sharedMaterial));
        }

        //Override function - fired when the pointer is on this image
        public void OnPointerEnter(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.GazeOver(transform.position);

            // A material with an empty name would otherwise show a blank tooltip, so a fixed label
            // is used instead.
            if (string.IsNullOrEmpty(_renderer.sharedMaterial.name))
            {
                _tooltipVM.SetNewTooltip("Unnamed Material", "");
            }
            else
            {
                _tooltipVM.SetNewTooltip(_renderer.sharedMaterial.name, "");
            }
        }

        //Override function - fired when the pointer is not on this image
        public void OnPointerExit(PointerEventData eventData)
        {
            _tooltipVM.HideTooltip();
        }


        /// <summary>
        /// Performs set up required
        /// </summary>
        public void SetMaterial(Material material)
        {
            // SetMaterial can be called on an inactive object before Awake has run, so
            // initialisation is guarded here as well.
            if (!_initialized) Initialize();

            //Assign material
            _renderer.sharedMaterial = material;

            // The sample only becomes visible once it has a material; Disable hides it again.
            if (!gameObject.activeInHierarchy)
                gameObject.SetActive(true);
        }

        private void Initialize()
        {
            _tooltipVM = TooltipManagerDesktop.Instance;

            _initialized = true;
        }

        /// <summary>
        /// Either this or SetMaterial initialises first; the flag stops the work being repeated.
        /// </summary>
        private void Awake()
        {
            if (!_initialized) Initialize();
        }

        /// <summary>
        /// Selects this material and passes it to the Swap Material Manager
        /// </summary>
        public void OnButtonPress()
        {
            //forward the call to the manager class
            swapMaterialsVM.SelectMaterial(new Material(_renderer.sharedMaterial));
        }
    }
}
