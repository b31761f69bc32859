/*
 * Shows the linked row on hover like its base class, and also tracks an exclusive on/off toggle.
 * Each toggle change is broadcast with the row's ExclusiveMenuRowType through the manager's
 * ExclusiveMenuRowStateChanged event, and the row's selectables canvas group follows that state.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrelia.InteractionMenu
{
    public class ExclusiveMenuRowBehaviour : HoverMenuRowBehaviour
    {
        /// <summary>
        /// Remembered toggle state, so hovering again re-applies it to the selectables instead of
        /// enabling them unconditionally.
        /// </summary>
        [SerializeField] private bool _exclusiveToggleIsOn;

        public void OnExclusiveRowToggleValueChanged(bool exclusiveToggleIsOn)
        {
            _exclusiveToggleIsOn = exclusiveToggleIsOn;
            InteractionMenuManager.Instance.ExclusiveMenuRowStateChanged.Invoke(_linkedMenuRow.ExclusiveMenuRowType,
                exclusiveToggleIsOn);
            _linkedMenuRow.SetSelectablesCanvasGroupEnabled(exclusiveToggleIsOn);
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            _isHoveredOver = true;
            if (!_isMuted)
            {
                _linkedMenuRow.ShowMenuRow();
                // Selectables stay disabled on hover while the exclusive toggle is off.
                _linkedMenuRow.SetSelectablesCanvasGroupEnabled(_exclusiveToggleIsOn);
            }
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            _isHoveredOver = false;
            if (!_isMuted)
            {
                _linkedMenuRow.HideMenuRow(true);
                // The selectables will get hidden through the menu row 
            }
        }
    }
}
