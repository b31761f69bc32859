/*
 * Shows a zoom indicator while the desktop gesture manager reports zooming, and slides a hand
 * image vertically by the gesture value.
 */
using UnityEngine;

namespace XR.General
{
    public class ZoomIndicatorViewModel : MonoBehaviour
    {
        [SerializeField] GameObject zoomIndicator;
        [SerializeField] RectTransform hand;
        GestureManagerDesktop _gestureManager;
        Vector3 _position;
        bool _isShowing;

        void Start()
        {
            _gestureManager = BaseGestureManager.Instance;
            _position = hand.localPosition;
            _isShowing = false;
            zoomIndicator.SetActive(false);
        }

        void Update()
        {
            if (_gestureManager.IsZooming)
            {
                // The indicator is activated or deactivated only when the zoom state changes, not
                // every frame.
                if (!_isShowing)
                {
                    _isShowing = true;
                    zoomIndicator.SetActive(true);
                }
                // Only y changes: a gesture value of 0.5 puts the hand at y = 75, while x and z
                // keep their starting values.
                _position.y = _gestureManager.GestureValue * 150;
                hand.localPosition = _position;
            }
            else
            {
                if (_isShowing)
                {
                    _isShowing = false;
                    zoomIndicator.SetActive(false);
                }
            }
        }
    }
}
