/*
 * Parents a second camera to the main camera at zero local offset and rotation so it follows the
 * main view, and destroys that camera's object along with this component.
 */
using UnityEngine;

namespace Tallafen.Guides
{
    public class ScreenSpaceLineRendererCameraSettings : MonoBehaviour
    {
        [SerializeField] private Camera _screenSpaceLineRendererCam = default;

        private void Start()
        {
            _screenSpaceLineRendererCam.transform.SetParent(Camera.main.transform);
            _screenSpaceLineRendererCam.transform.localPosition = Vector3.zero;
            _screenSpaceLineRendererCam.transform.localEulerAngles = Vector3.zero;
        }

        private void OnDestroy()
        {
            Destroy(_screenSpaceLineRendererCam.gameObject);
        }
    }
}
