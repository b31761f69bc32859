/*
 * A split-button control that shows only the button at ActiveOption; hovering over it opens a
 * PopupMenuViewModel listing the options. A choice made in the popup calls back through
 * OnSetOption, wired in Start, into SetOption, which swaps the visible button and forces its
 * toggle on. Hovering also switches off toggles in an optional group that belong to other
 * controls. interactable gates all pointer handling and becomes true in Start.
 */
using UnityEngine;

namespace XR.UI
{
    public class MultiOptionMenuBehaviour : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.IPointerClickHandler
    {
        [SerializeField] private PopupMenuViewModel popupMenu;
        [SerializeField] private ButtonBehaviour[] buttons;
        [SerializeField] private UnityEngine.UI.ToggleGroup closeTogglesOnMouseOver;

        /// <summary>
        /// False until Start runs, so pointer events arriving before then are ignored.
        /// </summary>
        public bool interactable { get; private set; }
        public int ActiveOption { get; private set; }

        /// <summary>
        /// Only the currently shown button is updated; the others keep their state until they are
        /// shown.
        /// </summary>
        public void SetInteractable(bool isInteractable)
        {
            interactable = isInteractable;
            buttons[ActiveOption].interactable = interactable;
        }

        /// <summary>
        /// Matches by GameObject. If none of the buttons match, the popup stays open and nothing
        /// changes.
        /// </summary>
        public void SetActiveButton(GameObject button)
        {
            for (int i = 0; i < buttons.Length; i++)
            {

                if (buttons[i].gameObject == button)
                {
                    popupMenu.Hide();
                    SetOption(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Switches the shown button without selecting it or turning its toggle on, and turns off
        /// the toggle of the previously shown button.
        /// </summary>
        public void ShowOptionInactive(int option)
        {
            UnityEngine.UI.Toggle t = buttons[ActiveOption].GetComponent<UnityEngine.UI.Toggle>();
            if (t != null && t.isOn)
            {
                t.isOn = false;
            }

            if (option != ActiveOption)
            {
                buttons[ActiveOption].gameObject.SetActive(false);
                buttons[option].gameObject.SetActive(true);
                ActiveOption = option;
            }
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (interactable)
            {
                // Active toggles in the group that belong to this control's own buttons stay on;
                // all others are switched off.
                if (closeTogglesOnMouseOver != null && closeTogglesOnMouseOver.AnyTogglesOn())
                {
                    // Designer assigned UI toggle group so untoggle any toggles that are turned on (if they're not this object)
                    bool isFound = false;
                    foreach (UnityEngine.UI.Toggle active in closeTogglesOnMouseOver.ActiveToggles())
                    {
                        isFound = false;
                        for (int i = 0; i < buttons.Length; i++)
                        {
                            if (buttons[i].gameObject == active.gameObject)
                            {
                                isFound = true;
                                break;
                            }
                        }

                        if (!isFound)
                        {
                            active.isOn = false;
                        }
                    }
                }
                // Passing the index lets the popup make the entry for the current option
                // non-interactable when it enables.
                popupMenu.Show(ActiveOption);
            }
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (interactable)
            {
                popupMenu.Hide();
            }
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (interactable)
            {
                popupMenu.Hide();
            }
        }

        /// <summary>
        /// Handles choices from both SetActiveButton and the popup via OnSetOption. The new button
        /// is shown and selected before the old one is hidden, and its toggle is forced on, being
        /// switched off first if it was already on. If the new button has no toggle, the old
        /// button's toggle is turned off instead.
        /// </summary>
        private void SetOption(int option)
        {
            UnityEngine.UI.Toggle activeToggle;
            if (option != ActiveOption)
            {
                buttons[option].gameObject.SetActive(true);

                // resending a select when a grub menu item gets clicked...
                buttons[option].Select();

                // Make sure the toggle for the option we're selecting is on (without invoking change)
                activeToggle = buttons[option].GetComponent<UnityEngine.UI.Toggle>();
                if (activeToggle != null)
                {
                    if (activeToggle.isOn)
                    {
                        activeToggle.isOn = false;
                    }
                    activeToggle.isOn = true;
                }
                else
                {
                    activeToggle = buttons[ActiveOption].GetComponent<UnityEngine.UI.Toggle>();
                    if (activeToggle != null && activeToggle.isOn)
                    {
                        activeToggle.isOn = false;
                    }
                }

                buttons[ActiveOption].gameObject.SetActive(false);
                ActiveOption = option;
            }
            else
            {
                // Make sure the toggle for the option we're selecting is on (without invoking change)
                activeToggle = buttons[option].GetComponent<UnityEngine.UI.Toggle>();
                // Choosing the option already shown only makes sure its toggle is on.
                if (activeToggle != null && !activeToggle.isOn)
                {
                    activeToggle.isOn = true;
                }
            }
        }

        private void Start()
        {
            // Shows only the button at ActiveOption, which is 0 by default, before enabling
            // interaction and wiring the popup's choice callback.
            if (buttons != null)
            {
                for (int i = 0; i < buttons.Length; i++)
                {
                    buttons[i].gameObject.SetActive(i == ActiveOption);
                }
            }

            interactable = true;

            if (popupMenu != null)
            {
                popupMenu.OnSetOption = SetOption;
            }
        }
    }
}
