/*
 * Represents one symbol key with a main label and an optional shifted label. Its owner sets the
 * callback and the shift state. Shifting swaps which label is highlighted and which character a
 * click sends. Gaze and tap audio play regardless of interactability.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace XR.Keyboard
{
    [RequireComponent(typeof(Button))]
    public class SymbolViewModel : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        private Button _button;
        private Text _textMain;
        private Text _textShift;
        private string _letter;
        private Action<char> _callback;

        public void SetCallback(Action<char> callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// For a key labelled "1" and "!", shifting greys "1", whitens "!" and makes clicks send
        /// '!'. Keys with only one label ignore shift entirely.
        /// </summary>
        public void SetShift(bool isShifted)
        {
            if (_textShift != null)
            {
                _textShift.color = isShifted ? Color.white : Color.gray;
                _textMain.color = isShifted ? Color.gray : Color.white;

                _letter = isShifted ? _textShift.text : _textMain.text;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.GazeOver(transform.position);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.Tap(transform.position);
        }

        private void Awake()
        {
            _button = GetComponent<Button>();
            var texts = GetComponentsInChildren<Text>();

            _textMain = texts[0];

            // Only exactly two child labels enable a shifted character; the first is always the
            // main one.
            if (texts.Length == 2)
            {
                _textShift = texts[1];
            }

            _letter = _textMain.text;
        }

        /// <summary>
        /// Sends the first character of the current label; the listener is removed again in
        /// OnDisable.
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
