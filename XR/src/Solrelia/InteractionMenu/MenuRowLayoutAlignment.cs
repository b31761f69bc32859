/*
 * Shows the alignment row only in the two layout modes. When a layout save override begins, it
 * ends any running alignment and hides the row. Initialise stores the first initialised row as the
 * static Instance. The mode and override handlers override the base row's handlers and hide or
 * clear the row as needed.
 */
using Solrelia.Alignment;
using UnityEngine;

namespace Solrelia.InteractionMenu
{
    public class MenuRowLayoutAlignment : InteractionMenuRow
    {
        /// <summary>
        /// Singleton instance of this InteractionMenuRow that allows global access via MenuRowLayoutAlignment.Instance
        /// </summary>
        public static MenuRowLayoutAlignment Instance { get; private set; }

        /// <summary>
        /// Assigned in the inspector and used only when a save override interrupts an active
        /// alignment, to report the exclusive row toggle as off. It is dereferenced without a null
        /// check, so it must be set whenever alignment can be running at that moment.
        /// </summary>
        [SerializeField]
        private ExclusiveMenuRowBehaviour _exclusiveMenuRowBehaviour = null;

        /// <summary>
        /// Set up the menu and initialise the events.
        /// </summary>
        public override void Initialise()
        {
            // The flag comes from the base row, so only the first Initialise call does any work
            // and repeated calls are no-ops.
            if (_hasInitialised == false)
            {
                base.Initialise();

                // The first row to initialise wins; a later instance never replaces Instance.
                if (Instance == null)
                {
                    Instance = this;
                }
            }
        }

        /// <summary>
        /// Localise all the interactable actions.
        /// </summary>
        public void SetActions()
        {
            Debug.LogWarning($"Setting Actions for MenuRowLayoutAlignment");
        }

        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // The row is hidden first and re-shown only for the two layout modes, so every other
            // mode leaves it hidden, including any value that falls into default. For example,
            // switching from SingleUserLayouts to PanoramicImages leaves it inactive.
            SetRowActiveState(false);

            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.SingleUserExperience:
                case InteractionMenuMode.SingleUserGuides:
                case InteractionMenuMode.MultiUserClient:
                case InteractionMenuMode.PanoramicImages:
                    break;
                case InteractionMenuMode.SingleUserLayouts:
                case InteractionMenuMode.MultiUserHostLayouts:
                    SetRowActiveState(true);
                    break;
                default:
                    break;
            }
        }

        protected override void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    ClearRowOverride();
                    break;
                case InteractionMenuOverrideState.LayoutSaveOverwriteOverride:
                case InteractionMenuOverrideState.LayoutSaveCreateNewOverride:
                    // The exclusive toggle is reported off before the alignment is ended. The row
                    // is hidden whether or not alignment was active.
                    if (AlignmentManager.Instance.AlignmentActive)
                    {
                        _exclusiveMenuRowBehaviour.OnExclusiveRowToggleValueChanged(false);
                        AlignmentManager.Instance.EndAlignment();
                    }

                    SetRowActiveState(false);
                    break;
                // Any other override state leaves the row as it is.
                default:
                    break;
            }
        }
    }
}
