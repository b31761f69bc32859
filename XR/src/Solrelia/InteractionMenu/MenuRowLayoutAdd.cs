/*
 * Menu row that is visible and interactive only in the single-user and multi-user-host layout
 * modes. It also opens and closes an add-component panel together with a select-model panel, and
 * registers itself with the manager as the current displayed panel row while that panel is open.
 * The first instance to initialise is exposed as a static Instance. Its HideMenuRow does no
 * fading: it only closes the select-model panel, including on the base Start call.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrelia.InteractionMenu
{
    public class MenuRowLayoutAdd : InteractionMenuRow, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("MenuRowLayoutAdd Specific Fields")]
        [SerializeField]
        private GameObject _panelContainer;
        [SerializeField]
        private GameObject _selectModelPanelTransform;
        private bool _isHoveredOver;
        public static MenuRowLayoutAdd Instance { get; private set; }


        public override void Initialise()
        {
            if(!_hasInitialised)
            {
                base.Initialise();
                // Only the first initialised row claims Instance. Later rows leave it unchanged.
                if(Instance == null)
                {
                    Instance = this;
                }
            }
        }


        /// <summary>
        /// override for activeness based on menu mode
        /// </summary>
        /// <param name="newMenuMode"></param>
        protected override void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserLayouts:
                    SetRowActiveState(true);
                    break;
                case InteractionMenuMode.MultiUserHostLayouts:
                    SetRowActiveState(true);
                    break;
                // Any other mode hides and locks the row and closes the panel, which also clears
                // the manager's current panel row.
                default:
                    SetRowActiveState(false);
                    SetAddComponentPanelActiveState(false);
                    break;
            }
        }


        protected override void OnExclusiveMenuRowStateChanged(ExclusiveMenuRowType exclusiveRowType, bool state)
        {
            if(exclusiveRowType == ExclusiveMenuRowType.Alignment)
            {
                // While the Alignment row is active this row is locked, and it is unlocked again
                // when that state turns false.
                SetRowInteractableState(!state);
            }
        }


        protected override void OnMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
        {
            switch (newMenuOverrideState)
            {
                case InteractionMenuOverrideState.None:
                    // ClearRowOverride reapplies the manager's current mode through the override
                    // above, restoring the visibility that mode calls for.
                    ClearRowOverride();
                    break;
                case InteractionMenuOverrideState.ShowPlayerSettings:
                    SetRowActiveState(false);
                    SetAddComponentPanelActiveState(false);
                    break;
                case InteractionMenuOverrideState.ShowInfoPanel:
                    SetRowActiveState(false);
                    SetAddComponentPanelActiveState(false);
                    break;
                default:
                    break;
            }
        }


        public void OnAddComponentToggleValueChanged(bool isOn)
        {
            SetAddComponentPanelActiveState(isOn);
        }


        public void SetAddComponentPanelActiveState(bool active)
        {
            // Both panels always open and close together. Passing null to the manager clears its
            // current panel row.
            _panelContainer.SetActive(active);
            _selectModelPanelTransform.SetActive(active);

            //set that this is the current displayed panel row if turning on, clear if no
            InteractionMenuManager.Instance.SetCurrentDisplayedPanelRow(active? this : null);
        }


        public override void HideMenuRow(bool animate = true)
        {
            // The selectables parent and its fade are left untouched. Only the select-model panel
            // closes, along with any tooltip.
            _selectModelPanelTransform.SetActive(false);
            TooltipManagerDesktop.Instance.HideTooltip();
        }


        public override void RemoveRow(bool destroyRow = true)
        {
            // The container is destroyed whatever destroyRow says, because SetAddPanelAsSibling
            // may have moved it out of this row's hierarchy.
            Destroy(_panelContainer);
            // destroyRow is passed on, so the base destroys the row only when asked to.
            base.RemoveRow(destroyRow);
        }


        public void SetAddPanelAsSibling()
        {
            // With worldPositionStays false, the panel keeps its local layout values under the new
            // parent.
            _panelContainer.transform.SetParent(transform.parent, false);
        }


        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHoveredOver = true;
        }


        public void OnPointerExit(PointerEventData eventData)
        {
           _isHoveredOver = false;
        }
    }
}
