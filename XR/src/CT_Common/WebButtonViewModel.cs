/*
 * Turns a Toggle found under this object into a one-shot button. SetData sets the label and
 * re-arms it. The first value change passes the stored web call string to the callback and then
 * disables the toggle. Awake must run before SetData, because Awake finds the Text and Toggle.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace CT_Common
{
    public class WebButtonViewModel : MonoBehaviour
    {
        Text _text;
        Toggle _button;
        string _webCall;
        Action<string> _callback;

        public void SetData(string label, string webCall, Action<string> callback)
        {
            _text.text = label;
            // The callback is cleared first because setting isOn to false raises onValueChanged
            // when the toggle was on. The handler then runs without firing the old callback, but
            // it disables the toggle, so interactable is set back to true last.
            _callback = null;
            _button.isOn = false;
            _webCall = webCall;
            _callback = callback;
            _button.interactable = true;
        }

        void OnClickHandler(bool isSelected)
        {
            if(_callback != null && _webCall != null)
            {
                _callback(_webCall);
            }
            
            if(_button != null)
            {
                _button.interactable = false;
            }
        }

        void Awake()
        {
            _text = GetComponentInChildren<Text>();
            _button = GetComponentInChildren<Toggle>();
            _button.onValueChanged.AddListener(OnClickHandler);
        }

        void OnDestroy()
        {
            _button.onValueChanged.RemoveAllListeners();
        }
    }
}
