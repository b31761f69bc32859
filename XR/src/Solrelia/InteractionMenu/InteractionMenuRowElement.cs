/*
 * Non-selectable row child: its CanvasGroup is cached once, in Awake or when its row calls
 * Initialise, and is then used to lock and dim it.
 */
using UnityEngine;

namespace Solrelia.InteractionMenu
{
    public class InteractionMenuRowElement : MonoBehaviour
    {
        private CanvasGroup _canvasGroup;
        private bool _hasInitialised;


        public virtual void Initialise()
        {
            if(!_hasInitialised)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            _hasInitialised = true;
        }


        private void Awake()
        {
            Initialise();
        }


        public virtual void SetInteractable(bool interactable)
        {
            _canvasGroup.interactable = interactable;
            // Disabled elements fade to the manager's SelectableDisabledAlpha, the same level
            // disabled selectables use.
            _canvasGroup.alpha = interactable? 1f : InteractionMenuManager.Instance.SelectableDisabledAlpha;
        }
    }
}
