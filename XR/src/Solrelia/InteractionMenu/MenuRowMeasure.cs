/*
 * Controls the measure row. It is visible in visualisation, layout and multi-user host or client
 * modes, and becomes non-interactable while the explode or alignment exclusive row is on. Setters
 * let other code push the units and vertex-snap toggle values into the UI. The navigation row
 * calls the linking methods to tag this row's active-action toggles with a shared key and register
 * them with the interaction menu manager, and later to remove them. RestoreDefaultPosition places
 * this row relative to the navigation row's sibling index.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Solrelia.InteractionMenu
{
    public class MenuRowMeasure : InteractionMenuRow
    {
        /// <summary>
        /// Singleton instance of this InteractionMenuRow that allows global access via MenuRowMeasure.Instance
        /// </summary>
        public static MenuRowMeasure Instance { get; private set; }

        [Header("Measure Specific Fields")]
        [SerializeField]
        private InteractionMenuToggle _measureVertexSnap = null;
        [SerializeField]
        private InteractionMenuToggle _measureUnitsToggle = null;

        [Header("Active Action Group")]
        [SerializeField]
        private List<InteractionMenuToggle> _activeActionToggles;

        /// <summary>
        /// Holds the last key passed to EstablishActionGroupLinking; DisbandActionGroupLinking uses
        /// its own argument instead.
        /// </summary>
        private string _activeActionKey;

        /// <summary>
        /// Set up the menu and initialise the events.
        /// </summary>
        public override void Initialise()
        {
            if (_hasInitialised == false)
            {
                base.Initialise();

                if (Instance == null)
                {
                    Instance = this;
                }
            }
        }

        /// <summary>
        /// Update the visibility of the row based on mode.
        /// </summary>
        /// <param name="newMenuMode">The new operating mode for the menu.</param>
        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // The row is hidden first, and only the five listed modes show it again. For example,
            // SingleUserExperience, SingleUserGuides and PanoramicImages leave it hidden.
            SetRowActiveState(false);

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.SingleUserLayouts:
                case InteractionMenuMode.MultiUserHost:
                case InteractionMenuMode.MultiUserHostLayouts:
                case InteractionMenuMode.MultiUserClient:
                    SetRowActiveState(true);
                    break;
                default:
                    break;
            }
        }

        protected override void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            switch (exclusiveRowType)
            {
                // Explode and alignment are handled the same way: the row is non-interactable
                // while either is on (state true) and interactable again when it turns off.
                case ExclusiveMenuRowType.Explode:
                    SetRowInteractableState(!state);
                    break;
                case ExclusiveMenuRowType.Alignment:
                    SetRowInteractableState(!state);
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Set the state of the measure units toggle UI element to be on or off.
        /// </summary>
        /// <param name="isOn">Whether the toggle should be on.</param>
        public void SetMeasureUnitsToggleState(bool isOn)
        {
            _measureUnitsToggle.SetToggleState(isOn, false);
        }

        public void SetVertexSnapToggleState(bool isOn)
        {
            _measureVertexSnap.SetToggleState(isOn, false);
        }

        public void EstablishActionGroupLinking(string activeActionKey)
        {
            _activeActionKey = activeActionKey;

            // Each toggle receives the key before the list is registered, so every member of the
            // group carries the key it was registered under.
            foreach (var toggle in _activeActionToggles)
            {
                toggle.SetInteractionToggleGroupKey(_activeActionKey);
            }

            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _activeActionToggles);
        }

        public void DisbandActionGroupLinking(string activeActionKey)
        {
            // Removal uses the caller's key, not the stored _activeActionKey, so callers should
            // pass the same key they linked with.
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, _activeActionToggles);
        }

        public void RestoreDefaultPosition()
        {
            // This needs MenuRowNavigation.Instance to be set, meaning the navigation row must
            // have initialised first. Its current sibling index is the reference point handed to
            // the manager.
            int activeRowDefaultChildIndex = MenuRowNavigation.Instance.transform.GetSiblingIndex();
            InteractionMenuManager.Instance.SetMenuRowRelativeToTop(this, activeRowDefaultChildIndex);
        }
    }
}
