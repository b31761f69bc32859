/*
 * Shows a rotate indicator while the desktop gesture manager reports rotation, moving a hand image
 * inside it to follow the gesture position.
 */
using UnityEngine;

namespace XR.General
{
    public class RotateIndicatorViewModel : MonoBehaviour
    {
        [SerializeField] GameObject rotateIndicator;
        [SerializeField] RectTransform hand;
        GestureManagerDesktop _gestureManager;
        Vector3 _position;
        bool _isShowing;

        void Start()
        {
            _gestureManager = BaseGestureManager.Instance;
            // The starting local position is kept, so z stays fixed while x and y follow the
            // gesture.
            _position = hand.localPosition;
            _isShowing = false;
            rotateIndicator.SetActive(false);
        }

        void Update()
        {
            if (_gestureManager.IsRotating)
            {
                // The indicator is activated or deactivated only when the rotation state changes,
                // not every frame.
                if (!_isShowing)
                {
                    _isShowing = true;
                    rotateIndicator.SetActive(true);
                }

                Vector3 gesturePosition = _gestureManager.GesturePosition;
                // The position is clamped to unit length and scaled by 100; for example, (3,4,0)
                // normalises to (0.6,0.8) and places the hand at (60,80).
                if (gesturePosition.magnitude > 1) gesturePosition = gesturePosition.normalized;
                _position.x = gesturePosition.x * 100;
                _position.y = gesturePosition.y * 100;
                hand.localPosition = _position;
            }
            else
            {
                if (_isShowing)
                {
                    _isShowing = false;
                    rotateIndicator.SetActive(false);
                }
            }
        }

    }
}
