/*
 * A fading popup panel of option buttons. Show and Hide set _isShowing or _isHiding, and a single
 * AnimateAlpha coroutine moves the CanvasGroup alpha toward 1 or 0, deactivating the object when
 * it reaches 0. Two hover flags decide whether Hide or a pointer exit actually starts the fade:
 * one for the pointer over the opener or a child popup, one for the pointer over this panel.
 * Nested popups keep parentMenu open through StayOpen and release it with CanClose. SetOption
 * hands the choice to OnSetOption and closes at once, while buttons gathered in Awake have their
 * interactability re-evaluated on every enable.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Script to enable and disable sub menu panels  when selecting from a list of buttons.
/// </summary>
namespace XR.UI
{
    [RequireComponent(typeof(CanvasGroup))]
    public class PopupMenuViewModel : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        /// <summary>
        /// Only children with a ButtonBehaviour that are active at Awake are collected, so an index
        /// into _buttons counts only those children.
        /// </summary>
        [SerializeField] private Transform optionButtons;
        [SerializeField] private PopupMenuViewModel parentMenu;
        [SerializeField] private bool hasActiveButtons = true;

        private CanvasGroup _canvasGroup;
        private int _activeOption;
        /// <summary>
        /// _mouseOverActivator is true while the pointer is on whatever opened this popup or on a
        /// child popup, and _isMouseOver while it is on this panel. A fade-out starts only when
        /// neither holds.
        /// </summary>
        private bool _mouseOverActivator;
        private bool _isMouseOver;
        private bool _isShowing;
        private bool _isHiding;
        /// <summary>
        /// Ensures only one AnimateAlpha coroutine runs at a time. The running one follows flag
        /// changes, so calling Show during a fade-out reverses it.
        /// </summary>
        private bool _isAnimating;
        private ButtonBehaviour[] _buttons;
        private readonly HashSet<ButtonBehaviour> _inactiveButtons = new HashSet<ButtonBehaviour>();

        public System.Action<int> OnSetOption;

        /// <summary>
        /// The object is activated before the coroutine starts, because coroutines cannot start on
        /// an inactive GameObject. OnEnable runs inside SetActive and already sees the new
        /// _activeOption.
        /// </summary>
        public void Show(int activeOption)
        {
            _activeOption = activeOption;
            _isHiding = false;
            _isShowing = true;
            _mouseOverActivator = true;
            gameObject.SetActive(true);
            if (!_isAnimating)
            {
                StartCoroutine(AnimateAlpha());
            }
        }

        /// <summary>
        /// Without isForced, a pointer still over the panel only clears _mouseOverActivator,
        /// leaving OnPointerExit to start the fade.
        /// </summary>
        public void Hide(bool isForced = false)
        {
            _mouseOverActivator = false;

            if (isForced || !_isMouseOver)
            {
                _isMouseOver = false;
                _isShowing = false;
                _isHiding = true;
                if (!_isAnimating)
                {
                    StartCoroutine(AnimateAlpha());
                }
            }
        }

        /// <summary>
        /// Reports the choice, then closes at once with alpha 0 instead of fading.
        /// </summary>
        public void SetOption(int option)
        {
            OnSetOption?.Invoke(option);

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
            }
            _isShowing = false;
            _isHiding = false;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Enabling a button that was not disabled here leaves its interactable state alone;
        /// disabling one twice is harmless because the set ignores duplicates.
        /// </summary>
        public void SetButtonState(ButtonBehaviour button, bool isActive)
        {
            if (isActive)
            {
                if (_inactiveButtons.Contains(button))
                {
                    _inactiveButtons.Remove(button);
                    button.interactable = true;
                }
            }
            else
            {
                _inactiveButtons.Add(button);
                button.interactable = false;
            }
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            _isMouseOver = true;

            if (_isHiding || !_isShowing)
            {
                _isHiding = false;
                _isShowing = true;
                // If the panel is inactive, the flags change but no fade starts until Show
                // activates it.
                if (!_isAnimating && gameObject.activeInHierarchy)
                {
                    StartCoroutine(AnimateAlpha());
                }
            }

            // Entering a child popup keeps its parent open.
            if (parentMenu != null)
            {
                parentMenu.StayOpen();
            }
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            _isMouseOver = false;

            if (!_mouseOverActivator)
            {
                _isShowing = false;
                _isHiding = true;
                if (!_isAnimating && gameObject.activeInHierarchy)
                {
                    StartCoroutine(AnimateAlpha());
                }
            }

            if (parentMenu != null)
            {
                parentMenu.CanClose();
            }
        }

        /// <summary>
        /// Alpha moves by 2 per second, so a full fade takes about half a second, roughly 0.033 per
        /// frame at 60 frames per second. The yield comes first, so the first change lands on the
        /// next frame.
        /// </summary>
        private IEnumerator AnimateAlpha()
        {
            _isAnimating = true;

            while (_isHiding || _isShowing)
            {
                yield return null;
                if (_isHiding)
                {
                    _canvasGroup.alpha -= Time.deltaTime * 2f;

                    if (_canvasGroup.alpha <= 0f)
                    {
                        _canvasGroup.alpha = 0f;
                        _isHiding = false;
                        // Deactivating stops this coroutine, so the reset of _isAnimating below is
                        // never reached; OnDisable clears it instead.
                        gameObject.SetActive(false);
                    }
                }
                else if (_isShowing)
                {
                    _canvasGroup.alpha += Time.deltaTime * 2f;

                    if (_canvasGroup.alpha >= 1f)
                    {
                        _canvasGroup.alpha = 1f;
                        _isShowing = false;
                    }
                }
            }

            _isAnimating = false;
        }

        private void StayOpen()
        {
            _mouseOverActivator = true;
            if (_isHiding || !_isShowing)
            {
                _isHiding = false;
                _isShowing = true;
                if (!_isAnimating)
                {
                    StartCoroutine(AnimateAlpha());
                }
            }
        }

        private void CanClose()
        {
            // Reuses OnPointerExit with no event data, which also passes the release on to this
            // menu's own parent.
            _mouseOverActivator = false;
            if (!_isMouseOver)
            {
                OnPointerExit(null);
            }
        }

        private void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            _canvasGroup.alpha = 0f;

            List<ButtonBehaviour> buttonList = new List<ButtonBehaviour>();
            for (int i = 0; i < optionButtons.childCount; i++)
            {
                ButtonBehaviour b = optionButtons.GetChild(i).GetComponent<ButtonBehaviour>();
                if (b != null && b.gameObject.activeSelf)
                {
                    buttonList.Add(b);
                }
            }
            _buttons = buttonList.ToArray();
        }

        private void OnEnable()
        {
            if (hasActiveButtons)
            {
                for (int i = 0; i < _buttons.Length; i++)
                {
                    if (_buttons[i] != null)
                    {
                        // For example, with three buttons, _activeOption at 1 and the third
                        // disabled via SetButtonState, only the first button is interactable.
                        _buttons[i].interactable = !_inactiveButtons.Contains(_buttons[i]) && i != _activeOption;
                    }
                }
            }
        }

        private void OnDisable()
        {
            // Resets every flag and the alpha so that the next Show starts a fresh fade from 0.
            _isAnimating = false;
            _mouseOverActivator = false;
            _isMouseOver = false;
            _isShowing = false;
            _isHiding = false;
            _canvasGroup.alpha = 0f;
        }
    }
}
