/*
 * Runs one camera object that can be placed in the scene, with its view drawn into a 960x540
 * texture shown on a panel. Awake claims the static Instance and wires up the texture. Start
 * caches the main camera and subscribes to the mode-change and overlay-menu events, and OnDestroy
 * removes those subscriptions. While the overlay menu is open the camera object is hidden, and its
 * earlier visibility comes back when the menu closes.
 */
using Tallafen.Guides.UI;
using UnityEngine;

namespace Tallafen.Guides
{
    public class CameraSystem : MonoBehaviour
    {
        [SerializeField] private CameraSystemPanel _cameraSystemPanel = default;
        [SerializeField] private GameObject _cameraObject = default;
        [SerializeField] private Camera _camera = default;

        public static CameraSystem Instance { get; private set; }
        public GameObject CameraObject => _cameraObject;

        private Camera _mainCam;

        /// <summary>
        /// Hides only the meshes and box collider and leaves the object active, then records the
        /// state so overlay changes can restore it.
        /// </summary>
        public void SetCameraVisibility(bool isVisible)
        {
            foreach (var meshRenderer in _cameraObject.GetComponentsInChildren<MeshRenderer>())
            {
                meshRenderer.enabled = isVisible;
            }

            _cameraObject.GetComponent<BoxCollider>().enabled = isVisible;
            _cameraVisible = isVisible;
        }

        public void ShowCameraSystem()
        {
            _cameraSystemPanel.ShowPanel();

            _cameraObject.gameObject.SetActive(true);
            // The object sits one unit ahead along the view direction, and looking at a point two
            // units ahead makes it face the way the user faces.
            _cameraObject.transform.position = _mainCam.transform.position + _mainCam.transform.forward;

            var point = _mainCam.transform.position + _mainCam.transform.forward * 2;
            _cameraObject.transform.LookAt(point);
        }

        public void HideCameraSystem()
        {
            _cameraSystemPanel.gameObject.SetActive(false);
            _cameraObject.SetActive(false);
        }

        public void ExitGuides()
        {
            // Destroy(this) removes only this component; its GameObject stays.
            Destroy(_cameraObject);
            Destroy(_cameraSystemPanel.gameObject);
            Destroy(this);
        }

        private bool _visibleOnOverlayChange = default;
        private bool _cameraVisible = true;

        private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
        {
            if (overlayMenuActive)
            {
                // Saves the visibility before forcing it hidden so that closing the menu restores
                // it; _cameraVisible starts as true.
                _visibleOnOverlayChange = _cameraVisible;
                SetCameraVisibility(false);
            }
            else
            {
                SetCameraVisibility(_visibleOnOverlayChange);
            }
        }

        private void Awake()
        {
            // A duplicate removes only its own component and skips the texture setup.
            if (Instance != null)
            {
                Destroy(this);
                return;
            }
            Instance = this;

            // A 16-bit depth buffer; the same texture is the camera's target and the panel's
            // image.
            var renderTexture = new RenderTexture(960, 540, 16, RenderTextureFormat.ARGB32);
            renderTexture.Create();
            _camera.targetTexture = renderTexture;
            _cameraSystemPanel.Image.texture = renderTexture;
        }

        private void Start()
        {
            // ShowCameraSystem reads _mainCam, so it depends on Start having run first.
            _mainCam = Camera.main;
            GuidesManager.Instance.OnModeChange += HideCameraSystem;
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
            ProductionLayout.ComponentInstance.EnsureComponentInstance(_cameraObject, _cameraObject.transform);
            _cameraSystemPanel.Initialise();
        }

        private void OnDestroy()
        {
            GuidesManager.Instance.OnModeChange -= HideCameraSystem;
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
        }
    }
}
