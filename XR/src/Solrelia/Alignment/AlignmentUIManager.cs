using Solrelia.InteractionMenu;
using Solrelia.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Alignment
{
    /// <summary>
    /// Acts as an intermediate class between the UI and the AlignmentManager class. In some cases, the AlignmentMode is split into two or more components
    /// so this class handles that intermediate functionality based on the selected modes.
    /// </summary>
    public class AlignmentUIManager : MonoBehaviour
    {
        [Tooltip("The Alignment Manager (Used for the new Alignment method \"Auto\"")]
        //Alignment Manager reference
        [SerializeField]
        private AlignmentManager alignmentManager;

        //The alignment toggle group
        [Header("Toggle Groups")]
        [SerializeField]
        private ToggleGroup alignmentToggleGroup;
        
        //Face alignment mode inter-group settings
        [Header("Groups of managed UI Elements")]
        [SerializeField]
        private GameObject[] faceModeSelectablesToManage;
        
        /// <summary>
        /// Forced on after Auto mode begins and after each confirmed alignment, so the user is
        /// always returned to picking the surface to align to.
        /// </summary>
        [Header("Toggles to force on")]
        [SerializeField]
        private InteractionMenuToggle faceNominatePrimaryToggle;

        /// <summary>
        /// Turns alignment mode on or off
        /// </summary>
        /// <param name="isOn"></param>
        public void ToggleAlignment(bool isOn)
        {
            // Only the off path is handled here; clearing the group also fires the off handlers of
            // each mode toggle.
            if (!isOn)
                alignmentToggleGroup.SetAllTogglesOff();
        }

        /// <summary>
        /// Generically known as the "Auto" method
        /// </summary>
        /// <param name="isOn"></param>
        public void AutomaticAlignmentMode(bool isOn)
        {
            // The face-mode UI is shown or hidden before the manager runs, so it matches the mode
            // even if BeginAlignment or EndAlignment throws.
            SetMenuToggleGroupVisibility(faceModeSelectablesToManage, isOn);

            if (isOn)
            {
                // BeginAlignment reparents grouped parts under temporary parents, so EndAlignment
                // must run to restore them before alignment is left.
                alignmentManager.BeginAlignment();
                faceNominatePrimaryToggle.SetToggleState(true, false);
            }
            else
                alignmentManager.EndAlignment();
        }

        /// <summary>
        /// Nominate the best representative surface for the component being aligned to another one.
        /// </summary>
        /// <param name="isOn"></param>
        public void AlignmentSurfaceMode(bool isOn)
        {
            // Turning either surface mode off sets the manager to None, which stops surface picks
            // from being acted on.
            if (isOn)
                alignmentManager.ToggleNominateAlignmentSurface();
            else
                alignmentManager.ToggleOffAlignmentSurfacesMode();
        }

        /// <summary>
        /// Nominate the surface to align the component to.
        /// </summary>
        /// <param name="isOn"></param>
        public void AlignableSurfaceMode(bool isOn)
        {
            if (isOn)
                alignmentManager.ToggleNominateAlignableSurface();
            else
                alignmentManager.ToggleOffAlignmentSurfacesMode();
        }

        /// <summary>
        /// Clears the nominated surface(s) for alignment
        /// </summary>
        public void ClearAlignment()
        {
            alignmentManager.ClearAlignment();
        }

        /// <summary>
        /// Calculates alignment of the component based on the nominate surface
        /// </summary>
        public void ConfirmAlignment()
        {
            // ConfirmAlignment waits across frames for colliders to enable, so it has to run as a
            // coroutine on this behaviour.
            StartCoroutine(alignmentManager.ConfirmAlignment(() =>
            {
                faceNominatePrimaryToggle.SetToggleState(true, false);
            }));
        }

        /// <summary>
        /// The flag from the presenter event is ignored; any presenter change ends Auto mode.
        /// </summary>
        private void DisableAlignment(bool value)
        {
            AutomaticAlignmentMode(false);
        }

        private void SetMenuToggleGroupVisibility(GameObject[] menuGroup, bool state)
        {
            foreach (var menu in menuGroup)
            {
                menu.SetActive(state);
            }
        }

        private void Awake()
        {
            SetMenuToggleGroupVisibility(faceModeSelectablesToManage, false);

            // The presenter event is only hooked when a network client exists, and OnDestroy
            // checks the same so the unsubscribe matches.
            if(BaseNetworkClientMain.Instance != null)
                BaseNetworkClientMain.Instance.OnPresenterStateChange += DisableAlignment;
        }

        private void OnDestroy()
        {
            if(BaseNetworkClientMain.Instance != null)
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= DisableAlignment;
        }
    }
}
