using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;

namespace Solrelia.Minimap
	{
	public class MinimapPanel : MonoBehaviour
		{
		[SerializeField]
		private RawImage
			_mapImage = null;   // Renders what the virtual camera renders
		[SerializeField]
		private RectTransform
			_mapElementsRT = null;   // RectTransform of '_elementIndicatorParent'
		[SerializeField]
		private Transform
			_elementIndicatorParent = null;   // Parent of the indicator (child of _mapImage)
		[SerializeField]
		private MinimapElementIndicator
			_elementIndicatorPrefab = null;  // Icon prefab
		[SerializeField]
		private MinimapOutOfFrameIndicator
			_outOfFrameIndicatorPrefab = null; // Arrow prefab for indicators that are out of frame

		[Header("Panel Minimise/Maximise Elements")]
		[SerializeField]
		private GameObject
			_maximisedPanel = null;
		[SerializeField]
		private GameObject
			_minimisedPanel = null;
		[SerializeField]
		private RectTransform
			_parentRectTransform = null;

		[Header("Options Interface Elements")]
		[SerializeField]
		private Button
			_layersButton = null;
		[SerializeField]
		private Button
			_mapControlButton = null;

		[Header("Layers Interface Elements")]
		[SerializeField]
		private GameObject
			_layersInterface = null;
		[SerializeField]
		private GameObject
			_otherUsersLayerToggle = null;
		[SerializeField]
		private GameObject
			_markersLayerToggle = null;

		[Header("Map Controls")]
		[SerializeField]
		private GameObject
			_mapControlInterface = null;
		[SerializeField]
		private ButtonBehaviour
			_mapZoomButtonIn = null;
		[SerializeField]
		private ButtonBehaviour
			_mapZoomButtonOut = null;
		[SerializeField]
		private Slider
			_cameraDepthSlider;

		private MinimapManager
			_minimapManager = null;

		private MinimapDisplayState
			_currentDisplayState;
		public RenderTexture TargetRenderTexture => _renderTexture;
		public MinimapDisplayState CurrentDisplayState => _currentDisplayState;
		public bool PanelAvailable { get; private set; }

		private RenderTexture
			_renderTexture;
		private float
			_iconPosScaling;    // Ratio of Game world to RenderTexture for positioning
		private Camera
			_minimapCamera;
		private Transform
			_playerIndicatorGroup,
			_collaborationUserIndicatorsGroup,
			_markerIndicatorsGroup,
			_outOfFrameIndicatorsGroup,
			_waypointIndicatorsGroup;

		/// <summary>
		/// True if the minimap pans to the player position when the player moves out of camera frame
		/// False if the minimap pans to a user selected location upon player movement
		/// </summary>
		private bool
			_cameraPanPositionOverridden;

		/// <summary>
		/// Key is the element
		/// Value is the spawned indicator
		/// </summary>
		private System.Collections.Generic.Dictionary<MinimapElement, MinimapElementIndicator> _trackedElements =
			new System.Collections.Generic.Dictionary<MinimapElement, MinimapElementIndicator>();


		private MinimapInterfaceState
			_currentInterfaceState = MinimapInterfaceState.MapOnly;

		#region Unity Lifecycle
		/// <summary>
		/// Awake runs the whole setup and then deactivates the panel, so it stays hidden until
		/// SetMinimapAvailability turns it on.
		/// </summary>
		private void Awake()
			{
			// Get Instance
			_minimapManager = MinimapManager.Instance;

			// Set the minimap map to display the render texture
			_renderTexture = new RenderTexture(512, 512, 16, RenderTextureFormat.ARGBHalf);
			_renderTexture.Create();
			_mapImage.color = Color.white;
			_mapImage.texture = _renderTexture;

			// Link panel to manager
			_minimapManager.LinkPanel(this);

			UpdateIconPositionScaling();

			PrepareIndicatorParentGroups();

			// SetPanelDisplayState(Maximised) calls UpdateCamera on the manager, so the manager
			// must already be linked.
			SetPanelDisplayState(MinimapDisplayState.Maximised);
			SetInterfaceState(MinimapInterfaceState.MapControl);

			// This reads _minimapCamera, so LinkMinimapCamera must have been called by this point,
			// for example during LinkPanel. Otherwise this line throws.
			UpdateCameraDepthSliderValues();

			// Deactivating here means Awake does not run again, but the setup above has already
			// happened.
			gameObject.SetActive(false);
			}


		private void OnDestroy()
			{
			// This uses the static instance rather than the cached field, so the unlink goes to
			// whichever manager is current.
			MinimapManager.Instance.UnlinkPanel();
			}

		#endregion


		public void OnRefreshButtonPressed()
			{
			MinimapManager.Instance.UpdateCamera();
			}

		#region Element Indicator
		/// <summary>
		/// Places the indicator at the element's world X/Z offset from the camera, scaled into map
		/// units. It also lazily creates the indicator on first use.
		/// </summary>
		public void UpdateElementIndicatorPosition(MinimapElement element)
			{
			MinimapElementIndicator indicator = EnsureElementIsTracked(element);

			// Get the Position offset of the minimap camera position from (0,0)
			Vector2 cameraPos = new Vector2(_minimapCamera.transform.position.x, _minimapCamera.transform.position.z);
			// find the distance away from the camera it is and set that to the local position of the icon to scale

			// indicator
			indicator.transform.localPosition = (new Vector2(element.transform.position.x, element.transform.position.z) - cameraPos) * _iconPosScaling;

			// The yaw is negated because UI Z rotation is counter-clockwise while Unity yaw is
			// clockwise when seen from above.
			float rotation = element.MatchRotation ? -element.transform.rotation.eulerAngles.y : 0f;
			indicator.transform.localEulerAngles = new Vector3(0f, 0f, rotation);

			// Determine if the icon is within the camera frame
			// Show/Hide within frame indicator graphics
			bool isInFrame = IsIndicatorInFrame(indicator);
			indicator.SetIndicatorIsInFrame(isInFrame);

			// Determine which out of frame indicator is required
			// Positioning of the out of frame indicator
			if (element.TrackOutOfFrame)
				{
				// An arrow is created only the first time the element leaves the frame, and the
				// same arrow is reused after that.
				if (isInFrame == false)
					{
					EnsureOutOfFrameIndicatorIsLinked(indicator).UpdatePosition();
					}
				// Turn off out of frame indicator if the icon is within the bounds of the camera
				else if (indicator.OutOfFrameIndicator != null && indicator.OutOfFrameIndicator.gameObject.activeSelf)
					{
					indicator.OutOfFrameIndicator.EvaluateActiveState();
					}
				}

			// Ensure the player is always in view
			if (_cameraPanPositionOverridden == false)
				{
				if (element.Type == MinimapElementType.Player)
					{
					EnsurePlayerIndicatorIsInView(indicator);
					}
				}
			}

		public void UpdateElementIndicatorGraphics(MinimapElement element)
			{
			// Ensure minimap element is tracked
			MinimapElementIndicator indicator = EnsureElementIsTracked(element);

			if (indicator != null)
				{
				// Update the members graphic settings if required
				indicator.RefreshGraphics();
				}
			else { Debug.LogError("Found no tracked element indicator for minimap element attached to " + element.name); }
			}

		/// <summary>
		/// Does nothing for elements that are not tracked. The entry is removed before the
		/// indicator is destroyed.
		/// </summary>
		public void RemoveElement(MinimapElement element)
			{
			if (_trackedElements.ContainsKey(element))
				{
				MinimapElementIndicator trackedIndicator = _trackedElements[element];
				_trackedElements.Remove(element);
				trackedIndicator.Destroy();
				}
			}

		public void SetElementIndicatorActiveState(MinimapElement element, bool isActive)
			{
			if (_trackedElements.ContainsKey(element))
				{
				_trackedElements[element].gameObject.SetActive(isActive);
				}
			}
		#endregion

		#region External Linking
		public void LinkMinimapCamera(Camera minimapCamera)
			{
			_minimapCamera = minimapCamera;
			}
		#endregion
		public void UpdateIconPositionScaling()
			{
			// This depends on both the panel width and the current ortho size, so it must be rerun
			// after a zoom or a layout change.
			_iconPosScaling = _mapElementsRT.rect.width * 0.5f / _minimapManager.CameraOrthoSize;
			}

		public void UpdateCameraDepthSliderValues()
			{
			// The lower bound stays slightly above zero, and the upper bound is the camera's
			// height, so the clipping plane can never sit above the camera.
			_cameraDepthSlider.minValue = 0.01f;
			_cameraDepthSlider.maxValue = _minimapCamera.transform.position.y;
			_cameraDepthSlider.value = _minimapManager.CameraClippingPlaneHeightAboveZero;
			}

		public void SetMinimapAvailability(bool availability)
			{
			PanelAvailable = availability;
			gameObject.SetActive(availability);
			// The marker and other-user layer toggles make sense only in collaborative mode, so
			// they are hidden otherwise.
			bool operatingInCollaborationMode = ApplicationManager.Instance.OperationMode == OperationMode.Collaborative;
			_markersLayerToggle.gameObject.SetActive(operatingInCollaborationMode);
			_otherUsersLayerToggle.gameObject.SetActive(operatingInCollaborationMode);
			}

		#region Minimap Layout Interface
		public void OnMinimiseButtonPressed()
			{
			SetPanelDisplayState(MinimapDisplayState.Minimised);
			}

		public void OnMaximiseButtonPressed()
			{
			SetPanelDisplayState(MinimapDisplayState.Maximised);
			}

		public void OnMapControlButtonPressed()
			{
			SetInterfaceState(MinimapInterfaceState.MapControl);
			}

		public void OnLayersButtonPressed()
			{
			SetInterfaceState(MinimapInterfaceState.Layers);
			}

		public void OnPanLeftRightButtonPressed(int direction)
			{
			// Any manual pan stops the view from automatically following the player.
			_cameraPanPositionOverridden = true;
			_minimapManager.PanCamera(direction > 0 ? MinimapPanType.Right : MinimapPanType.Left);
			UpdatePanCameraInterface();
			}

		public void OnPanUpDownButtonPressed(int direction)
			{
			_cameraPanPositionOverridden = true;
			_minimapManager.PanCamera(direction > 0 ? MinimapPanType.Up : MinimapPanType.Down);
			UpdatePanCameraInterface();
			}

		public void OnPanRecentreOriginButtonPressed()
			{
			_cameraPanPositionOverridden = true;
			_minimapManager.PanCamera(MinimapPanType.ResetToOrigin);

			UpdatePanCameraInterface();
			}

		public void OnPanRecentrePlayerButtonPressed()
			{
			// This is the only place that turns automatic player following back on.
			_cameraPanPositionOverridden = false;
			_minimapManager.PanCamera(MinimapPanType.ResetToPlayer);
			UpdatePanCameraInterface();
			}

		public void OnZoomInOutButtonPressed(int direction)
			{
			_minimapManager.ZoomCamera(direction > 0 ? MinimapZoomType.In : MinimapZoomType.Out);
			UpdateZoomCameraInterface();
			}

		public void OnZoomResetButtonPressed()
			{
			_minimapManager.ZoomCamera(MinimapZoomType.Reset);
			UpdateZoomCameraInterface();
			}

		public void OnLayerPlayerToggleValueChanged(bool layerActive)
			{
			_playerIndicatorGroup.gameObject.SetActive(layerActive);
			}

		public void OnLayerUsersToggleValueChanged(bool layerActive)
			{
			_collaborationUserIndicatorsGroup.gameObject.SetActive(layerActive);
			}

		public void OnLayerMarkersToggleValueChanged(bool layerActive)
			{
			_markerIndicatorsGroup.gameObject.SetActive(layerActive);
			}

		public void OnLayerWaypointsToggleValueChanged(bool layerActive)
			{
			_waypointIndicatorsGroup.gameObject.SetActive(layerActive);
			}

		public void OnCameraDepthSliderValueChanged(float sliderValue)
			{
			_minimapManager.SetClippingPlaneHeightAboveZero(sliderValue, true);
			}

		public void OnCameraDepthSliderPointerDown()
			{
			_minimapManager.SetClippingPlaneVisualActiveState(true);
			}

		/// <summary>
		/// The camera re-renders only on release, not on every slider change while dragging.
		/// </summary>
		public void OnCameraDepthSliderPointerUp()
			{
			_minimapManager.SetClippingPlaneVisualActiveState(false);
			_minimapManager.UpdateCamera();
			}

		public void UpdateAllInterfaceElements()
			{
			UpdateInterface();
			UpdateZoomCameraInterface();
			}

		#endregion

		/// <summary>
		/// The groups are parented in this order, and later siblings draw on top: arrows are drawn
		/// at the bottom and the player indicator at the top. Each group is a layer that the layer
		/// toggles switch on and off.
		/// </summary>
		private void PrepareIndicatorParentGroups()
			{
			_outOfFrameIndicatorsGroup = new GameObject("Out of Frame Indicators").transform;

			_waypointIndicatorsGroup = new GameObject("Waypoint Indicators").transform;
			_markerIndicatorsGroup = new GameObject("Marker Indicators").transform;
			_collaborationUserIndicatorsGroup = new GameObject("Collaboration Users Indicators").transform;
			_playerIndicatorGroup = new GameObject("Player Indicator").transform;

			_outOfFrameIndicatorsGroup.SetParent(_elementIndicatorParent, false);
			_waypointIndicatorsGroup.SetParent(_elementIndicatorParent, false);
			_markerIndicatorsGroup.SetParent(_elementIndicatorParent, false);
			_collaborationUserIndicatorsGroup.SetParent(_elementIndicatorParent, false);
			_playerIndicatorGroup.SetParent(_elementIndicatorParent, false);
			}

		private Transform GetParentForElementIndicator(MinimapElement element)
			{
			switch (element.Type)
				{
				case (MinimapElementType.Player):
					return _playerIndicatorGroup;
				case (MinimapElementType.CollaborationUser):
				case (MinimapElementType.CollaborationHost):
					return _collaborationUserIndicatorsGroup;
				case (MinimapElementType.Pin):
					return _markerIndicatorsGroup;
				case (MinimapElementType.Waypoint):
					return _waypointIndicatorsGroup;
				// Element types without a layer are placed directly under the parent, so the layer
				// toggles never hide them.
				default: return _elementIndicatorParent;
				}
			}

		#region Minimap Indicator User Guidance
		/// <summary>
		/// Ensures that the the element is tracked
		/// </summary>
		/// <param name="element"></param>
		/// <returns>the instance of the spawned MinimapElementIndicator related to the element (including out of frame indictator if existing)</returns>
		private MinimapElementIndicator EnsureElementIsTracked(MinimapElement element)
			{
			// If the element is not tracked - spawn minimap element indicator
			if (_trackedElements.ContainsKey(element) == false)
				{
				// Spawn Indicator
				MinimapElementIndicator spawnedIndicator = Instantiate(_elementIndicatorPrefab).GetComponent<MinimapElementIndicator>();
				// Parent indicator - determine the parent based on the element type
				spawnedIndicator.transform.SetParent(GetParentForElementIndicator(element), false);

				// Initialise indicator
				spawnedIndicator.Initialise(this, element);

				// Add indicator to tracked ids
				_trackedElements.Add(element, spawnedIndicator);
				}

			return _trackedElements[element];
			}

		/// <summary>
		/// The new arrow is not assigned to indicator.OutOfFrameIndicator here.
		/// SetTargetElementIndicator must set that link, or the return value is null.
		/// </summary>
		private MinimapOutOfFrameIndicator EnsureOutOfFrameIndicatorIsLinked(MinimapElementIndicator indicator)
			{
			// Check if there is a link to the indicator (spawn if there is no link)
			if (indicator.OutOfFrameIndicator == null)
				{
				// Spawn out of frame pointer
				MinimapOutOfFrameIndicator oOFInstance = Instantiate(_outOfFrameIndicatorPrefab).GetComponent<MinimapOutOfFrameIndicator>();
				// Setup pointer that is attached to the indicator
				oOFInstance.SetTargetElementIndicator(indicator, _mapElementsRT);
				// Parent
				oOFInstance.transform.SetParent(_outOfFrameIndicatorsGroup, false);
				// Scale normal
				oOFInstance.transform.localScale = Vector3.one;
				oOFInstance.transform.localRotation = Quaternion.identity;
				}

			return indicator.OutOfFrameIndicator;
			}

		#endregion

		#region Minimap Interface State
		private void SetPanelDisplayState(MinimapDisplayState state)
			{
			_currentDisplayState = state;
			_minimisedPanel.SetActive(_currentDisplayState == MinimapDisplayState.Minimised);
			_maximisedPanel.SetActive(_currentDisplayState == MinimapDisplayState.Maximised);

			// Update the layout
			LayoutRebuilder.ForceRebuildLayoutImmediate(_parentRectTransform);

			// If the new state of the minimap is to be maximised, refresh the camera so that the minimap will recentre after being
			// minimised (and panned).
			if (state == MinimapDisplayState.Maximised)
				{
				_minimapManager.UpdateCamera();
				}
			}

		private void SetInterfaceState(MinimapInterfaceState state)
			{
			_currentInterfaceState = state;
			UpdateInterface();
			}

		private void UpdateInterface()
			{
			_mapControlButton.interactable = _currentInterfaceState != MinimapInterfaceState.MapControl;
			_layersButton.interactable = _currentInterfaceState != MinimapInterfaceState.Layers;

			_mapControlInterface.SetActive(_currentInterfaceState == MinimapInterfaceState.MapControl);
			_layersInterface.SetActive(_currentInterfaceState == MinimapInterfaceState.Layers);
			}

		private void UpdateZoomCameraInterface()
			{
			_mapZoomButtonIn.interactable = _minimapManager.CameraOrthoSize > _minimapManager.MinimumOrthoCamSize;
			_mapZoomButtonOut.interactable = _minimapManager.CameraOrthoSize < _minimapManager.MaximumOrthoCamSize;
			}

		private void UpdatePanCameraInterface()
			{
			}
		#endregion

		#region Helper Methods
		/// <summary>
		/// Pans the camera around to keep the player in frame
		/// </summary>
		/// <param name="player"></param>
		private void EnsurePlayerIndicatorIsInView(MinimapElementIndicator player)
			{
			// This is the step passed to PanCamera, in the units PanCamera uses. Only one axis is
			// panned per call, so a player beyond a corner is brought back over several updates.
			const int panAmount = 8;

			// Right
			if (player.transform.localPosition.x > _mapElementsRT.rect.width / 2) { _minimapManager.PanCamera(MinimapPanType.Right, panAmount); }
			// Left
			else if (player.transform.localPosition.x < (-_mapElementsRT.rect.width) / 2) { _minimapManager.PanCamera(MinimapPanType.Left, panAmount); }
			// Up
			else if (player.transform.localPosition.y > _mapElementsRT.rect.height / 2) { _minimapManager.PanCamera(MinimapPanType.Up, panAmount); }
			// Down
			else if (player.transform.localPosition.y < (-_mapElementsRT.rect.height) / 2) { _minimapManager.PanCamera(MinimapPanType.Down, panAmount); }
			}

		/// <summary>
		/// Checks if the given indicator should be hidden due to falling outside of the render texture.
		/// </summary>
		/// <param name="indicator">Minimap element indicator to check</param>
		/// <param name="buffer">Extra offset to apply when checking if element is out of frame</param>
		private bool IsIndicatorInFrame(MinimapElementIndicator indicator, float buffer = 15f)
			{
			// If the user indicator is within or is to spawn within the hidden areas of the UI frame
			if (indicator.transform.localPosition.x > (_mapElementsRT.rect.width / 2f) + buffer ||
				indicator.transform.localPosition.x < -(_mapElementsRT.rect.width / 2f) - buffer ||
				indicator.transform.localPosition.y > (_mapElementsRT.rect.height / 2f) + buffer ||
				indicator.transform.localPosition.y < -(_mapElementsRT.rect.height / 2f) - buffer)
				{
				return false;
				}

			return true;
			}
		#endregion
		}
	}
