/*
 * Shows an icon for the gesture the gesture manager reports. Start hides the icon and its backing
 * image. Update polls CurrentGesture every frame, and only when it differs from the last value
 * seen does it pick the matching sprite. It then shows or hides both images together, depending on
 * whether a sprite was found.
 */
using UnityEngine;
using UnityEngine.UI;
using XR.General;

public class GestureModeViewModel : MonoBehaviour
{
    [SerializeField] private Image _imageDisplay;
    [SerializeField] private Image _backingImage;

    [SerializeField] private Sprite followSprite;
    [SerializeField] private Sprite revolveSprite;
    [SerializeField] private Sprite rotateSprite;
    [SerializeField] private Sprite zoomSprite;

    /// <summary>
    /// Last gesture handled. It starts at the enum's default value, so if the manager first reports
    /// that value, no change is seen and the icon stays hidden as Start left it.
    /// </summary>
    private GestureAction _gesture;
    private GestureManagerDesktop _gestureManager;
    private bool _isShowing;
    
    // Start is called before the first frame update
    void Start()
    {
        _gestureManager = XR.General.BaseGestureManager.Instance;
        _imageDisplay.enabled = false;
        _backingImage.enabled = false;

    }

    // Update is called once per frame
    void Update()
    {
        if (_gestureManager.CurrentGesture != _gesture)
        {
            _gesture = _gestureManager.CurrentGesture;
            switch (_gesture)
            {
                case GestureAction.Follow:
                    _imageDisplay.sprite = followSprite;
                    break;
                case GestureAction.RotateAboutY:
                    _imageDisplay.sprite = revolveSprite;
                    break;
                case GestureAction.RotateHV:
                    _imageDisplay.sprite = rotateSprite;
                    break;
                case GestureAction.Zoom:
                    _imageDisplay.sprite = zoomSprite;
                    break;
                // Gestures without an icon clear the sprite, which hides both images below.
                default:
                    _imageDisplay.sprite = null;
                    break;
            }

            _isShowing = _imageDisplay.sprite != null;
            // The images are toggled only when visibility actually changes.
            if (_isShowing != _imageDisplay.enabled)
            {
                _imageDisplay.enabled = _isShowing;
                _backingImage.enabled = _isShowing;
            }
        }
    }
}
