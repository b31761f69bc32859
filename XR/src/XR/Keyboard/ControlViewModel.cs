/*
 * Turns a Unity Button into one key of a virtual keyboard. A click passes the serialized key code
 * to the callback set through SetCallback, and pointer enter and click events play audio feedback
 * at the key's position.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace XR.Keyboard
{
    [RequireComponent( typeof( Button ))]
    public class ControlViewModel : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        [SerializeField]
        KeyCode keyCode;

        Button _button;

        Action<KeyCode>    _callback;

        public void SetCallback( Action<KeyCode> callback )
        {
            _callback = callback;
        }

        #region UNITY LIFECYCLE

        void Awake()
        {
            _button = GetComponent<Button>();
        }

        void OnEnable()
        {
            _button.onClick.AddListener( () => 
            { 
                _callback.Invoke( keyCode );
            } );
        }

        void OnDisable()
        {
            // Removing every listener here pairs with the add in OnEnable, so disabling and
            // re-enabling the object does not stack duplicate click handlers.
            _button.onClick.RemoveAllListeners();
        }

        #endregion

        public void OnPointerEnter(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.GazeOver( transform.position );
        }

        public void OnPointerClick(PointerEventData eventData) 
        {
            AudioFeedbackManager.Instance.Tap( transform.position );
        }
    }
}
