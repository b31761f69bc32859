/*
 * Represents one letter key. It takes its letter from its child label, reports the letter through
 * a callback set by its owner, and updates the label when the case changes. While its button is
 * interactable, it plays gaze and tap audio at the key's position.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace XR.Keyboard
{
    [RequireComponent(typeof(Button))]
    public class LetterViewModel : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        private Button _button;
        private Text _text;
        /// <summary>
        /// Read from the label in Awake, so the label's starting text decides the character; only
        /// its first character is sent on click.
        /// </summary>
        private string _letter;
        private Action<char> _callback;

        public void SetCallback(Action<char> callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// Rewrites both the stored letter and the label, so the next click sends the new case.
        /// </summary>
        public void SetCase(bool isUpper)
        {
            if (isUpper)
            {
                _letter = _letter.ToUpper();
            }
            else
            {
                _letter = _letter.ToLower();
            }

            _text.text = _letter;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                AudioFeedbackManager.Instance.GazeOver(transform.position);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_button.interactable)
            {
                AudioFeedbackManager.Instance.Tap(transform.position);
            }
        }

        private void Awake()
        {
            _button = GetComponent<Button>();
            _text = GetComponentInChildren<Text>();
            _letter = _text.text;
        }

        /// <summary>
        /// Paired with OnDisable so repeated enable cycles never stack duplicate listeners.
        /// SetCallback must have run before the first click.
        /// </summary>
        private void OnEnable()
        {
            _button.onClick.AddListener(() =>
            {
                _callback(_letter[0]);
            });
        }

        private void OnDisable()
        {
            _button.onClick.RemoveAllListeners();
        }
    }
}
