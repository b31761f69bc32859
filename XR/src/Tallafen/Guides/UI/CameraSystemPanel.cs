/*
 * Fronts a camera system: a toggle switches the camera's visibility, and closing the panel also
 * hides the camera system. Showing and availability are handled here without calling the base
 * versions. Each show activates the GameObject and, in VR, moves it to the shared spawn position,
 * and making the panel unavailable always hides it.
 */
using Solrelia.Panels;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    public class CameraSystemPanel : GuidesBasePanel
    {
        [Header("Camera System")]
        [SerializeField] private CameraSystem _camSystem;
        [SerializeField] private RawImage _image;
        [SerializeField] private Toggle _cameraVisibilityToggle;

        public RawImage Image => _image;

        public override void Initialise()
        {
            // Turns the toggle on without raising its value-changed event, so no handler bound to
            // it runs during setup.
            _cameraVisibilityToggle.SetIsOnWithoutNotify(true);
            
            base.Initialise();
        }

        public void OnCameraVisibilityTogglePressed(bool isOn)
        {
            _camSystem.SetCameraVisibility(isOn);
        }
        
        public override void ClosePanel()
        {
            SetPanelIsShowing(false);
            SetPanelIsAvailable(false);
            _camSystem.HideCameraSystem();
        }

        public override void SetPanelIsShowing(bool enabled)
        {
            gameObject.SetActive(enabled);
            _isShowing = enabled;
            
            // when the panel is showing, we need to make sure that it is in front of the player in VR
            // otherwise it won't be visible
            if (enabled && PlatformHandler.IsVR)
            {
                // The position is reapplied on each show, so the panel reappears at the current
                // spawn position rather than where it was last left.
                transform.position = GuidesUI.Instance.PanelSpawnPosition;
            }
        }
        
        public override void SetPanelIsAvailable(bool available)
        {
            _isAvailable = available;

            if (!_isAvailable)
            {
                SetPanelIsShowing(false);
            }
        }
    }
}
