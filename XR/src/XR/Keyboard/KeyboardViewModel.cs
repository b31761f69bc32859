/*
 * Runs a virtual keyboard that edits a TMP_InputField through a separate display field.
 * ShowKeyboard binds the target field, places the keyboard and copies the target's text in. Key
 * components found in Awake report presses to KeyPress and ControlPress. These edit the display
 * field, copy its text back to the target, and then UpdateSuggestions refilters the suggestion
 * buttons. Shift and caps-lock state is kept here and pushed to the keys. The keyboard either
 * follows the target every frame, or, when it is not tracking, is placed once and has its Update
 * disabled.
 */
namespace XR.Keyboard
{
    using System;
    using System.Collections.Generic;

    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    using XR.Utility;

    public class KeyboardViewModel : MonoBehaviour
    {
        /// <summary>
        /// Static, so a listener hears every keyboard instance being shown; it is raised last in
        /// ShowKeyboard, after the text, suggestions and position are set.
        /// </summary>
        public static event Action<KeyboardViewModel> KeyboardInvoked;
        public event Action<KeyboardViewModel> KeyboardClosed;

        /// <summary>
        /// Display field that holds the edited text and the caret; the target input field only ever
        /// receives copies of its Text.
        /// </summary>
        [SerializeField]
        private InputPanelViewModel textField;

        /// <summary>
        /// When false, ShowKeyboard places the keyboard once and disables this component, so Update
        /// no longer snaps it to the target each frame.
        /// </summary>
        [SerializeField]
        private bool isTrackingTarget = false;

        [SerializeField]
        private GameObject suggestionPanel = null;

        /// <summary>
        /// Ordered oldest to newest; UpdateSuggestions reads from the end so the newest entries
        /// come first. It stays empty when there is no suggestion panel, which keeps
        /// UpdateSuggestions away from _suggestionButtons, assigned only when a panel exists.
        /// </summary>
        private readonly List<string> _suggestions = new List<string>();
        private LetterViewModel[] _letterKeys;
        private SymbolViewModel[] _symbolKeys;
        private ControlViewModel[] _controlKeys;
        private Button[] _suggestionButtons;

        private bool _isCapsLock = false;
        private bool _isShifted = false;
        /// <summary>
        /// True while the first child has been lowered by 0.015 to make room for suggestions, so
        /// that the shift is applied once in SetSuggestions and undone once in ShowKeyboard.
        /// </summary>
        private bool _hasSuggestions = false;

        private TMP_InputField _targetText;
        [SerializeField]
        private Transform _targetTrans = null;
        private Vector3 _position;
        public TMP_InputField InputField
        {
            get => _targetText;
        }

        public bool IsShowing { get; private set; }

        /// <summary>
        /// Must run before Clear, UseSuggestion, RefreshInputText or any key press, since they all
        /// read _targetText. With an anchor override the keyboard takes the anchor's scale;
        /// otherwise it anchors to the input field itself at unit scale.
        /// </summary>
        public void ShowKeyboard(TMP_InputField targetText, Transform anchorOverride = null)
        {
            _targetText = targetText;
            if (anchorOverride != null)
            {
                _targetTrans = anchorOverride;
                transform.localScale = anchorOverride.localScale;
            }
            else
            {
                _targetTrans = _targetText.gameObject.transform;
                transform.localScale = Vector3.one;
            }
            // For password fields the display starts empty instead of showing the existing value.
            textField.IsPasswordMode = targetText.contentType == TMP_InputField.ContentType.Password;
            if (!isTrackingTarget)
            {
                SetFixedPosition();
                enabled = false;
            }

            gameObject.SetActive(true);

            // SetActive(true) leaves the keyboard hidden if an ancestor is inactive, so
            // EnsureActive switches on the inactive ancestors too.
            if (!gameObject.activeInHierarchy)
            {
                gameObject.EnsureActive();
            }

            IsShowing = true;

            if (targetText.contentType == TMP_InputField.ContentType.Password)
            {
                textField.SetText(string.Empty);
            }
            else
            {
                textField.SetText(targetText.text);
            }

            if (_hasSuggestions)
            {
                // This prevents letters from appearing too low on the key after suggestions are cleared
                transform.GetChild(0).transform.position += new Vector3(0, 0.015f, 0);
                _hasSuggestions = false;
            }

            // Suggestions from an earlier session are dropped, and the panel stays hidden until
            // SetSuggestions supplies new ones.
            _suggestions.Clear();
            if (suggestionPanel!= null)
            {
                suggestionPanel.SetActive(false);
            }

            if (KeyboardInvoked != null)
            {
                KeyboardInvoked(this);
            }
        }

        /// <summary>
        /// Replaces the whole list. With no panel it only clears. An empty input hides the panel
        /// but leaves the keys lowered until the next ShowKeyboard; a non-empty input lowers them
        /// only on the first change.
        /// </summary>
        public void SetSuggestions(IEnumerable<string> suggestions)
        {
            _suggestions.Clear();
            if (suggestionPanel == null)
            {
                return;
            }

            _suggestions.AddRange(suggestions);

            if (_suggestions.Count > 0)
            {
                suggestionPanel.SetActive(true);
                UpdateSuggestions();

                if (!_hasSuggestions)
                {
                    _hasSuggestions = true;
                    // Shift the keys to make room for the suggestions
                    transform.GetChild(0).transform.position -= new Vector3(0, 0.015f, 0);
                }
            }
            else
            {
                suggestionPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Pulls the target's current text into the display, for when the target was changed by
        /// other code.
        /// </summary>
        public void RefreshInputText()
        {
            textField.SetText(_targetText.text);

        }

        /// <summary>
        /// IsShowing is cleared and KeyboardClosed raised after deactivation, so listeners see the
        /// keyboard already hidden.
        /// </summary>
        public void Close()
        {
            gameObject.SetActive(false);

            IsShowing = false;

            if (KeyboardClosed != null)
            {
                KeyboardClosed(this);
            }
        }

        public void Clear()
        {
            textField.SetText(string.Empty);
            _targetText.text = string.Empty;

            UpdateSuggestions();
        }

        /// <summary>
        /// The index is a button index, not a list index. The whole text is replaced by that
        /// button's label and mirrored to the target.
        /// </summary>
        public void UseSuggestion(int index)
        {
            textField.SetText(_suggestionButtons[index].GetComponentInChildren<Text>().text);
            _targetText.text = textField.Text;
            UpdateSuggestions();
        }

        /// <summary>
        /// Fills at most one button per match, newest first. For example, with suggestions [apple,
        /// banana, apricot], text "ap" and two buttons, the buttons show apricot, then apple. Empty
        /// text shows the newest entries unfiltered. StartsWith here is case-sensitive.
        /// </summary>
        private void UpdateSuggestions()
        {
            if (_suggestions.Count > 0)
            {
                var suggestionCount = _suggestionButtons.Length;
                var textFieldText = textField.Text;
                var suggestionMatches = new string[suggestionCount];
                var matchesAdded = 0;

                if (string.IsNullOrEmpty(textFieldText))
                {
                    // Most recent suggestions come first
                    for (var i = _suggestions.Count-1; i >= 0 && matchesAdded < suggestionCount; i--)
                    {
                        suggestionMatches[matchesAdded++] = _suggestions[i];
                    }
                }
                else
                {
                    for (var i = _suggestions.Count - 1; i >= 0 && matchesAdded < suggestionCount; i--)
                    {
                        if (_suggestions[i].StartsWith(textFieldText))
                        {
                            suggestionMatches[matchesAdded++] = _suggestions[i];
                        }
                    }
                }

                if (matchesAdded > 0)
                {
                    // Re-enabled here because the no-match branch below disables button 0.
                    _suggestionButtons[0].interactable = true;

                    for (var i = 0; i < matchesAdded; i++)
                    {
                        _suggestionButtons[i].GetComponentInChildren<Text>().text = suggestionMatches[i];
                        _suggestionButtons[i].gameObject.SetActive(true);
                    }

                    for (var i = matchesAdded; i < suggestionCount; i++)
                    {
                        _suggestionButtons[i].gameObject.SetActive(false);
                    }
                }
                else
                {
                    // No result, lets set a dummy autocomplete and disable the button
                    _suggestionButtons[0].GetComponentInChildren<Text>().text = "no matches";
                    _suggestionButtons[0].interactable = false;

                    for (var i = 1; i < suggestionCount; i++)
                    {
                        _suggestionButtons[i].gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// For a target at the origin with no rotation, the keyboard lands at (0, -0.4, -0.1) with
        /// the target's rotation.
        /// </summary>
        private void SetFixedPosition()
        {
            var position = _targetTrans.position;

            // Get the lowest point of the item being edited
            position -= _targetTrans.up * 0.4f;
            // Move slightly in front of it, so that the keyboard doesn't obscure the typing
            position -= _targetTrans.forward * 0.1f;
            transform.position = position;
            transform.rotation = _targetTrans.rotation;
        }

        /// <summary>
        /// Called every frame from Update while enabled; unlike SetFixedPosition it applies no
        /// offset, putting the keyboard exactly on the target.
        /// </summary>
        private void SetTrackedPosition()
        {
            _position = _targetTrans.position;
            transform.position = _position;

            transform.rotation = _targetTrans.rotation;
        }

        /// <summary>
        /// Shift is one-shot: after a character is inserted while shifted, ShiftToggle turns it
        /// back off.
        /// </summary>
        private void KeyPress(char key)
        {
            textField.Insert(key);

            if (_isShifted)
            {
                ShiftToggle();
            }

            _targetText.text = textField.Text;

            UpdateSuggestions();
        }

        /// <summary>
        /// Keys that change the text mirror it to the target and refresh suggestions; caret moves
        /// and mode keys change neither. Return closes the keyboard, and keys not listed are
        /// ignored.
        /// </summary>
        private void ControlPress(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Backspace: textField.Backspace(); _targetText.text = textField.Text; UpdateSuggestions(); break;

                case KeyCode.Delete: textField.Delete(); _targetText.text = textField.Text; UpdateSuggestions(); break;

                case KeyCode.CapsLock: CapsToggle(); break;

                case KeyCode.Return: Close(); break;

                case KeyCode.LeftShift: ShiftToggle(); break;

                case KeyCode.RightShift: ShiftToggle(); break;

                case KeyCode.LeftArrow: textField.MoveLeft(); break;

                case KeyCode.RightArrow: textField.MoveRight(); break;

                case KeyCode.F1: textField.Insert(".com"); _targetText.text = textField.Text; UpdateSuggestions(); break;

                case KeyCode.Space: textField.Insert(' '); _targetText.text = textField.Text; UpdateSuggestions(); break;

                case KeyCode.Home: textField.MoveTextStart(); break;

                case KeyCode.End: textField.MoveTextEnd(); break;

                default: break;
            }
        }

        /// <summary>
        /// Letter case is caps XOR shift. With caps lock on and shift pressed, letters show lower
        /// case; with either one alone they show upper case.
        /// </summary>
        private void ShiftToggle()
        {
            _isShifted = !_isShifted;

            foreach (var key in _symbolKeys)
            {
                key.SetShift(_isShifted);
            }

            foreach (var key in _letterKeys)
            {
                key.SetCase(_isCapsLock ^ _isShifted); // XOR
            }
        }

        /// <summary>
        /// Sets the letters from the caps state alone, without combining it with shift.
        /// </summary>
        private void CapsToggle()
        {
            _isCapsLock = !_isCapsLock;

            foreach (var key in _letterKeys)
            {
                key.SetCase(_isCapsLock);
            }
        }

        /// <summary>
        /// Hooks every letter, symbol and control key found below this object to the handlers;
        /// suggestion buttons are collected only when a panel is assigned.
        /// </summary>
        void Awake()
        {
            _letterKeys = GetComponentsInChildren<LetterViewModel>();
            _symbolKeys = GetComponentsInChildren<SymbolViewModel>();
            _controlKeys = GetComponentsInChildren<ControlViewModel>();

            foreach (var key in _letterKeys)
            {
                key.SetCallback(KeyPress);
            }

            foreach (var key in _symbolKeys)
            {
                key.SetCallback(KeyPress);
            }

            foreach (var key in _controlKeys)
            {
                key.SetCallback(ControlPress);
            }

            if (suggestionPanel != null)
            {
                _suggestionButtons = suggestionPanel.GetComponentsInChildren<Button>();
            }
        }

        /// <summary>
        /// Only runs while the component is enabled; ShowKeyboard disables it for non-tracking
        /// keyboards.
        /// </summary>
        void Update()
        {
            SetTrackedPosition();
        }
    }
}
