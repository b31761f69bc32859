/*
 * Shows a linked InteractionMenuRow while the pointer is over this object, and hides it on pointer
 * exit or when the object is disabled, unless muted. LinkMenuRow must be called before any of
 * these run while unmuted, because they use _linkedMenuRow. Turning the always-on state on also
 * mutes the behaviour, so leaving the object no longer hides the row.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrelia.InteractionMenu
{
    public class HoverMenuRowBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] protected bool _isHoveredOver = false;
        /// <summary>
        /// While true, hover enter, hover exit and OnDisable still update _isHoveredOver but leave
        /// the row's visibility alone.
        /// </summary>
        [SerializeField] protected bool _isMuted;
        [SerializeField] private bool _isAlwaysOn;
        [SerializeField] private bool _pointerDown = false;
        protected InteractionMenuRow _linkedMenuRow;

        public bool IsMuted => _isMuted;
        public bool IsHovered => _isHoveredOver;
        
        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            _isHoveredOver = true;
            if (!_isMuted)
            {
                _linkedMenuRow.ShowMenuRow();
            }
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            _isHoveredOver = false;
            if (!_isMuted)
            {
                _linkedMenuRow.HideMenuRow(true);
                // The selectables will get hidden through the menu row 
            }
        }

        public void LinkMenuRow(InteractionMenuRow rowToLink)
        {
            _linkedMenuRow = rowToLink;
        }

        /// <summary>
        /// Always-on and muted are set together, so switching always-on off also unmutes hover
        /// handling.
        /// </summary>
        public void SetAlwaysOnState(bool alwaysOn)
        {
            _isAlwaysOn = alwaysOn;
            _isMuted = alwaysOn;
            // While hovered, the row is already shown and the next pointer exit decides its
            // visibility, so only the unhovered case is resolved here.
            if (!_isHoveredOver)
            {
                if (alwaysOn)
                    _linkedMenuRow.ShowMenuRow();
                else
                    _linkedMenuRow.HideMenuRow(false);
            }
        }
        
        public void SetMuted(bool isMuted)
        {
            _isMuted = isMuted;
        }

        public void OnDisable()
        {
            // Hide the menu row when this UI becomes inactive / hidden, unless it is muted.
            _isHoveredOver = false;
            if (!_isMuted)
            {
                // The false argument here and in SetAlwaysOnState differs from the true passed on
                // pointer exit.
                _linkedMenuRow.HideMenuRow(false);
            }
        }
    }
}
