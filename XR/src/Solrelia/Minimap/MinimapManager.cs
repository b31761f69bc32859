/*
 * Drives an orthographic minimap camera that is rendered on request, and tracks the MinimapElement
 * objects shown on a linked MinimapPanel. Elements register through the singleton Instance and are
 * sorted into a player slot and collaboration, pin and waypoint lists. Each Update moves the
 * player, collaboration and pin indicators. Waypoint indicators move only when a change has set
 * the request flag, or after a render. Pan, zoom and clipping-height changes move or resize the
 * camera, then reposition the icons and re-render. The camera, render and indicator methods use
 * the panel without a null check, so LinkPanel must run first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.CADLoad;
using SolreliaDesktop.InteractionSystem;

namespace Solrelia.Minimap
{
    public class MinimapManager : MonoBehaviour
    {
        [Header("Map Controls Settings")]
        [SerializeField] private float _initialOrthoSize = 20f;
        /// <summary>
        /// This and _maxOrthoSize set the clamp range in SetCameraOrthoSize.
        /// </summary>
        [SerializeField] private int _minOrthoSize = 5;
        [SerializeField] private int _maxOrthoSize = 80;
        /// <summary>
        /// Every SetCameraOrthoSize call, including the one in LinkPanel, overwrites this with a
        /// quarter of the ortho size.
        /// </summary>
        [SerializeField] private float _panStep;
        /// <summary>
        /// Ortho size is half the visible height in world units, so a step of 5 changes the visible
        /// height by 10.
        /// </summary>
        [SerializeField] private float _zoomStep = 5f;

        [SerializeField] private Camera _minimapCamera;
        [Header("Clipping Plane")]
        [SerializeField] private GameObject _cameraClippingPlaneVisualiser;

        [Header("Tracked Minimap Elements (Editor Debug Only)")]
        [SerializeField] private MinimapElement _playerElement;
        [SerializeField] private List<MinimapElement> _collaborationUserElements;
        [SerializeField] private List<MinimapElement> _pinElements;
        [SerializeField] private List<MinimapElement> _waypointElements;

        private MinimapPanel _minimapPanel;
        private Vector3 _layoutsXZBounds = new Vector3();
        /// <summary>
        /// The size that a Reset zoom returns to.
        /// </summary>
        private float _currentDefaultOrthoSize;
        private float _cameraClippingPlaneHeightAboveZero;
        /// <summary>
        /// Add, remove, update and active-state changes set this flag, and the next Update clears
        /// it, so several changes in one frame cost one waypoint pass.
        /// </summary>
        private bool _updateStaticElementsRequested;

        public static MinimapManager Instance { get; private set; }
        public float CameraOrthoSize => _minimapCamera.orthographicSize;
        public float MinimumOrthoCamSize => _minOrthoSize;
        public float MaximumOrthoCamSize => _maxOrthoSize;
        public float CameraClippingPlaneHeightAboveZero => _cameraClippingPlaneHeightAboveZero;
        public System.Action OnBeforeMinimapRender;
        public System.Action OnAfterMinimapRender;

        /// <summary>
        /// Elements read Instance in their Start, which Unity runs after the Awake of objects in
        /// the same loaded scene; a later Awake replaces Instance.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            _currentDefaultOrthoSize = _initialOrthoSize;

            SetClippingPlaneVisualActiveState(false);
        }

        private void Update()
        {
            // Nothing is tracked until a panel is linked.
            if (_minimapPanel != null)
            {
                UpdateLiveMapElements();

                if (_updateStaticElementsRequested)
                {
                    UpdateStaticMapElements();
                    _updateStaticElementsRequested = false;
                }
            }
        }

        public void LinkPanel(MinimapPanel panel)
        {
            _minimapPanel = panel;

            // The camera draws into the panel's texture; the SetCameraOrthoSize call below resets
            // the pan step and re-renders through UpdateCamera.
            _minimapCamera.targetTexture = panel.TargetRenderTexture;
            panel.LinkMinimapCamera(_minimapCamera);

            SetCameraOrthoSize(_initialOrthoSize);
            // The near clip plane becomes the camera height minus 5, for example 100 − 5 = 95;
            // passing false also pushes the value to the panel's sliders.
            SetClippingPlaneHeightAboveZero(5f, false);   // Set a default value to see everything first (will be re-set to correct height ater level load)
        }

        public void UnlinkPanel()
        {
            _minimapPanel = null;
        }

        public void UpdateCamera()
        {
            // Icon positions are recomputed for the new framing before the render.
            _minimapPanel.UpdateIconPositionScaling();
            UpdateMapRender();
        }

        /// <summary>
        /// Ensures the Minimap is rendered.
        /// </summary>
        public void UpdateMapRender()
        {
            // Rendering also needs the panel to be maximised; RenderCamera checks that itself.
            if (_minimapPanel.PanelAvailable)
            {
                RenderCamera();
            }
        }

        /// <summary>
        /// Properly ensures the Minimap is rendered after several frames.
        /// </summary>
        public void UpdateMapRenderAfterFrames(int framesToWait)
        {
            if (_minimapPanel.PanelAvailable)
            {
                StartCoroutine(RenderCameraAfterWaitFrames(framesToWait));
            }
        }

        /// <summary>
        /// Properly ensures the Minimap is rendered after some time.
        /// </summary>
        public void UpdateMapRenderAfterTime(float secondsToWait)
        {
            if (_minimapPanel.PanelAvailable)
            {
                StartCoroutine(RenderCameraAfterWaitSeconds(secondsToWait));
            }
        }

        private IEnumerator RenderCameraAfterWaitFrames(int framesToWait)
        {
            // StartCoroutine runs up to the first yield at once, so a count of 0 renders
            // immediately and 2 renders after the second end-of-frame.
            for (int i = 0; i < framesToWait; i++)
            {
                yield return new WaitForEndOfFrame();
            }

            RenderCamera();
        }

        private IEnumerator RenderCameraAfterWaitSeconds(float secondsToWait)
        {
            yield return new WaitForSeconds(secondsToWait);

            RenderCamera();
        }

        /// <summary>
        /// Contains stops duplicates in the lists; a type that matches no case is not stored but
        /// still sets the refresh flag.
        /// </summary>
        public void AddNewElement(MinimapElement newElement)
        {
            switch (newElement.Type)
            {
                case MinimapElementType.Player:
                    _playerElement = newElement;
                    break;

                case MinimapElementType.CollaborationHost:
                case MinimapElementType.CollaborationUser:
                    if (!_collaborationUserElements.Contains(newElement)) _collaborationUserElements.Add(newElement);
                    break;

                case MinimapElementType.Pin:
                    if (!_pinElements.Contains(newElement)) _pinElements.Add(newElement);
                    break;

                case MinimapElementType.Waypoint:
                    if (!_waypointElements.Contains(newElement)) _waypointElements.Add(newElement);
                    break;
            }

            _updateStaticElementsRequested = true;
        }

        /// <summary>
        /// Removal also drops the element's indicator from the panel; an element that isn't stored
        /// leaves the lists unchanged.
        /// </summary>
        public void RemoveElement(MinimapElement elementToRemove)
        {
            switch (elementToRemove.Type)
            {
                case MinimapElementType.Player:
                    _playerElement = null;
                    break;

                case MinimapElementType.CollaborationHost:
                case MinimapElementType.CollaborationUser:
                    if (_collaborationUserElements.Contains(elementToRemove)) _collaborationUserElements.Remove(elementToRemove);
                    break;

                case MinimapElementType.Pin:
                    if (_pinElements.Contains(elementToRemove)) _pinElements.Remove(elementToRemove);
                    break;

                case MinimapElementType.Waypoint:
                    if (_waypointElements.Contains(elementToRemove)) _waypointElements.Remove(elementToRemove);
                    break;
            }

            // An element destroyed after UnlinkPanel reaches this warning instead.
            if (_minimapPanel != null)
            {
                _minimapPanel.RemoveElement(elementToRemove);
            }
            else
            {
                Debug.LogWarning("Minimap Panel reference is missing");
            }

            _updateStaticElementsRequested = true;
        }

        /// <summary>
        /// Needs a linked panel, because the panel is used without a check.
        /// </summary>
        public void UpdateElementIndicator(MinimapElement elementToUpdate)
        {
            _minimapPanel.UpdateElementIndicatorGraphics(elementToUpdate);
            _updateStaticElementsRequested = true;
        }

        /// <summary>
        /// Elements call this from OnEnable and OnDisable; with no panel linked, only the refresh
        /// flag is set.
        /// </summary>
        public void SetElementActiveState(MinimapElement element, bool isActive)
        {
            if (_minimapPanel != null)
            {
                _minimapPanel.SetElementIndicatorActiveState(element, isActive);
            }

            _updateStaticElementsRequested = true;
        }

        /// <summary>
        /// Pans on the world XZ plane, where Up is +Z and Right is +X. For example, ortho size 20
        /// gives a step of 5, and a multiplier of 2 moves 10 units. The reset cases return early;
        /// an unknown type logs a warning and moves by zero, which still re-renders.
        /// </summary>
        public void PanCamera(MinimapPanType panDirection, int panStepMultiplier = 1)
        {
            Vector3 panAmount = Vector3.zero;
            switch (panDirection)
            {
                case MinimapPanType.Up:
                    panAmount = new Vector3(0, 0, _panStep * panStepMultiplier);
                    break;
                case MinimapPanType.Down:
                    panAmount = new Vector3(0, 0, -_panStep * panStepMultiplier);
                    break;
                case MinimapPanType.Right:
                    panAmount = new Vector3(_panStep * panStepMultiplier, 0, 0);
                    break;
                case MinimapPanType.Left:
                    panAmount = new Vector3(-_panStep * panStepMultiplier, 0, 0);
                    break;
                case MinimapPanType.ResetToOrigin:
                    ResetCameraAboveOrigin();
                    return;
                case MinimapPanType.ResetToPlayer:
                    ResetCameraAbovePlayer();
                    return;
                default:
                    Debug.LogWarning("Unhandled type");
                    break;
            }
            SetCameraPosition(_minimapCamera.transform.position + panAmount);
        }

        /// <summary>
        /// In lowers the ortho size, which narrows the view; for example, 20 with a step of 5 gives
        /// 15, and SetCameraOrthoSize clamps the result to the min–max range.
        /// </summary>
        public void ZoomCamera(MinimapZoomType zoomType)
        {
            float zoomAmount = 0f;
            switch (zoomType)
            {
                case MinimapZoomType.In:
                    zoomAmount = -_zoomStep;
                    break;
                case MinimapZoomType.Out:
                    zoomAmount = _zoomStep;
                    break;
                case MinimapZoomType.Reset:
                    ResetCameraZoom();
                    return;
                default:
                    Debug.LogWarning("Unhandled type");
                    break;
            }

            SetCameraOrthoSize(_minimapCamera.orthographicSize + zoomAmount);
        }

        public void SetLayoutsSceneryRootSize(MeshNodeViewModel nodeVM, Vector3 sceneryOffset)
        {
            Bounds rendererBounds = nodeVM.RendererBounds;

            // The x component of localScale scales all three axes of the bounds.
            Vector3 rootSceneryBoundsSize = rendererBounds.size * nodeVM.transform.localScale.x;
            // Half the larger XZ extent lets the whole footprint fit vertically; for example,
            // bounds of 60 × 40 at scale 1 give 30, so the camera is set to 32.
            _currentDefaultOrthoSize = Mathf.Max(rootSceneryBoundsSize.x, rootSceneryBoundsSize.z) / 2f;

            SetCameraOrthoSize(_currentDefaultOrthoSize + 2f);  // Add a little padding
            PanCamera(MinimapPanType.ResetToOrigin);
            _minimapPanel.UpdateAllInterfaceElements();
        }

        /// <summary>
        /// nearClipPlane is a distance from the camera, so the camera height minus heightAboveZero
        /// puts the cut at that world height for a camera looking straight down.
        /// calledFromInterface skips writing the value back to the sliders that supplied it.
        /// </summary>
        public void SetClippingPlaneHeightAboveZero(float heightAboveZero, bool calledFromInterface)
        {
            float cameraHeight = _minimapCamera.transform.position.y;
            _minimapCamera.nearClipPlane = cameraHeight - heightAboveZero;
            _cameraClippingPlaneVisualiser.transform.localPosition = new Vector3(0f, 0f, _minimapCamera.nearClipPlane - 0.01f); // Minus a little for obscuring

            _cameraClippingPlaneHeightAboveZero = heightAboveZero;

            if (!calledFromInterface)
            {
                _minimapPanel.UpdateCameraDepthSliderValues();
            }
        }

        public void SetClippingPlaneVisualActiveState(bool active)
        {
            _cameraClippingPlaneVisualiser.SetActive(active);
        }

        public void SetMinimapAvailability(bool availability)
        {
            _minimapPanel.SetMinimapAvailability(availability);
        }

        /// <summary>
        /// Renders only while the panel is maximised. The two callbacks bracket Render, so
        /// listeners can change scene state for this render and restore it afterwards; waypoints
        /// are repositioned after each render.
        /// </summary>
        private void RenderCamera()
        {
            if (_minimapPanel.CurrentDisplayState != MinimapDisplayState.Maximised)
            {
                return;
            }

            OnBeforeMinimapRender?.Invoke();

            _minimapCamera.Render();

            OnAfterMinimapRender?.Invoke();

            UpdateStaticMapElements();
        }

        private void SetCameraPosition(Vector3 position)
        {
            _minimapCamera.transform.position = position;

            UpdateCamera();
        }

        private void SetCameraOrthoSize(float orthoSize)
        {
            // For example, 90 is clamped to 80 and 3 to 5.
            orthoSize = Mathf.Clamp(orthoSize, _minOrthoSize, _maxOrthoSize);

            _minimapCamera.orthographicSize = orthoSize;
            _panStep = orthoSize / 4f;
            // The visualiser is scaled to 2 × ortho size, which matches the camera's visible
            // height.
            _cameraClippingPlaneVisualiser.transform.localScale = new Vector3(orthoSize * 2f, orthoSize * 2f, 1f);

            UpdateCamera();
        }

        private void ResetCameraAboveOrigin()
        {
            SetCameraPosition(new Vector3(0, _minimapCamera.transform.position.y, 0));
        }

        private void ResetCameraAbovePlayer()
        {
            // Uses the player's XZ position and keeps the camera's current height.
            Transform playerTransform = Player.Instance.transform;
            SetCameraPosition(new Vector3(playerTransform.position.x, _minimapCamera.transform.position.y, playerTransform.position.z));
        }

        private void ResetCameraZoom()
        {
            SetCameraOrthoSize(_currentDefaultOrthoSize);
        }

        /// <summary>
        /// Moving elements are updated every frame; waypoints are left to UpdateStaticMapElements.
        /// </summary>
        private void UpdateLiveMapElements()
        {
            if (_minimapPanel.CurrentDisplayState == MinimapDisplayState.Maximised)
            {
                if (_playerElement != null)
                {
                    _minimapPanel.UpdateElementIndicatorPosition(_playerElement);
                }

                foreach (MinimapElement element in _collaborationUserElements)
                {
                    _minimapPanel.UpdateElementIndicatorPosition(element);
                }

                foreach (MinimapElement element in _pinElements)
                {
                    _minimapPanel.UpdateElementIndicatorPosition(element);
                }
            }
        }

        /// <summary>
        /// Runs only on request or after a render, because waypoints are treated as static.
        /// </summary>
        private void UpdateStaticMapElements()
        {
            if (_minimapPanel.CurrentDisplayState == MinimapDisplayState.Maximised)
            {
                foreach (MinimapElement element in _waypointElements)
                {
                    _minimapPanel.UpdateElementIndicatorPosition(element);
                }
            }
        }
    }
}
