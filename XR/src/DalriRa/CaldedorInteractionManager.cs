/*
 * Loads a Caldedor project's workzone tree of scans and models into the Unity scene, keeps a
 * Caldedor scene camera in step with the Unity camera, and switches global shader keywords for
 * colour, offset and turbo-mesh modes. A request flows from OpenCaldedorProject through
 * OpenProject to the CaldedorManager, whose OnProjectOpened callback goes through the main-thread
 * dispatcher into ProcessWorkzoneCoroutine. That coroutine reads the tree into WorkzoneNodeData,
 * places it with an offset, builds the panel UI and, when all workzones load together, waits for
 * the scene to report the workzone open. OpenWorkzone and CloseWorkzone then build, show and hide
 * node handlers, while Update pushes the camera pose each frame. Long coroutines share one
 * stopwatch and give up the frame once 17 ms have passed, and project requests that arrive
 * mid-open or mid-close are queued to DelayedProjectRequestHandler.
 */
using Caldedor.Data;
using Caldedor.Utils;
using Caldedor.Viewer;
using Caldedor.Viewer.Scene;
using Tallafen.ProductionLayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using XR.External;
using Camera = UnityEngine.Camera;
using Quaternion = UnityEngine.Quaternion;
using Debug = UnityEngine.Debug;
using CaldedorCamera = Caldedor.Viewer.Scene.Camera;
using CaldedorQuaternion = Caldedor.Data.Quaternion;

namespace DalriRa
{
    /// <summary>
    /// Single scene-wide instance (set in Awake) that also implements SceneCallbacks, so the
    /// SceneHandler built in Initialize reports mesh parts, workzone opening and errors back to it.
    /// </summary>
    public class CaldedorInteractionManager : MonoBehaviour, SceneCallbacks
    {
        /// <summary>
        /// Each value maps to one global shader keyword (RGB, intensity, surface); ChangeRenderMode
        /// keeps exactly one of the three enabled once Start has run.
        /// </summary>
        public enum RenderMode { RGB, Intensity, Surface };

        /// <summary>
        /// Selects which of the three vertex-offset shader keywords SetVertManipModeState toggles.
        /// </summary>
        private enum VertManipMode { DistanceBasedOffset, IncidenceBasedOffset, GeneralOffset };

        // Caldedor Project Setup
        [SerializeField] private CaldedorManager _caldedorManager = null;

        [Header("Components Transform")]
        [SerializeField]
        private Transform _layoutComponentsTransform = null;

        [Header("Caldedor Structure")]
        [SerializeField] private Transform _caldedorOffset = null;
        /// <summary>
        /// Parent of the project root GameObject; SetCaldedorProjectVisibility hides or shows all
        /// loaded data by toggling this object.
        /// </summary>
        [SerializeField] private Transform _caldedorDataHolder = null;
        [SerializeField] private Transform _caldedorVisitorHolder = null;

        [Header("Caldedor Nodes")]
        [SerializeField] private ScanHandler _caldedorScanHandler = null;
        /// <summary>
        /// Prefabs cloned per node in GenerateICaldedorUpdatable, one per scan or model, under the
        /// project root.
        /// </summary>
        [SerializeField] private ModelHandler _caldedorModelHandler = null;

        [Header("Other")]
        [SerializeField] private Camera _camera = null;
        /// <summary>
        /// Initialize overwrites this with the main camera's transform, and UpdateCamera reads its
        /// position and rotation every frame.
        /// </summary>
        [SerializeField] private Transform _unityCamera = default;
        /// <summary>
        /// Scratch transform that holds the converted Caldedor-space camera pose; its position and
        /// rotation are compared against the last values sent.
        /// </summary>
        [SerializeField] private Transform _caldedorCameraTransform = default;
        /// <summary>
        /// Initialize reparents this light under the Unity camera, so it follows the viewer;
        /// OnDestroy destroys it explicitly.
        /// </summary>
        [SerializeField] private Light _caldedorPointLight = default;
        [SerializeField] private bool _currentScanIdOnly = false;
        [SerializeField] private bool _hideNoneVisibleNodes = false;
        [SerializeField] private bool _zeroXAndZ = false;
        /// <summary>
        /// Prefab whose first child is a box with a MeshRenderer; used only when the layout offset
        /// is off, to measure the project's combined world bounds.
        /// </summary>
        [SerializeField] private GameObject _caldedorBoundsObject = null;
        [SerializeField] private bool _debugBounds = false;

        [Header("Caldedor Panel")]
        [SerializeField] private CaldedorPanel _caldedorPanel = null;

        [SerializeField] private CaldedorTagExplorerPanel _caldedorTagExplorerPanel = null;

        [Header("Mesh Part Processor")]
        [SerializeField] private MeshPartProcessor _meshPartProcessor = null;

        [Header("Material Manager")]
        [SerializeField] private CaldedorMaterialManager _materialManager = null;

        [Header("Render Target Capture")]
        [SerializeField] private CaldedorRenderTargetCapture _caldedorRenderTargetCapture = null;

        [Header("Vertex Manipulation Testing")]
        [SerializeField] private VertManipMode _vertManipMode = VertManipMode.DistanceBasedOffset;

        private NavigationBehaviourDesktop _navigationBehaviour;

        /// <summary>
        /// Fetched in Start, so ChangeRenderMode, SetCaldedorNodeState and OnTurboMeshStateChanged
        /// depend on Start having run before they are called.
        /// </summary>
        private Solrelia.Minimap.MinimapManager _minimapManager;

        private const string CALDEDOR_TURBO_MESH_STRING = "TURBO_MESH";
        private const string CALDEDOR_DISTANCE_BASED_OFFSET_STRING = "OFFSET_TYPE_SIMPLE_DISTANCE_BASED_OFFSET";
        private const string CALDEDOR_INCIDENCE_BASED_OFFSET_STRING = "OFFSET_TYPE_SIMPLE_INCIDENCE_BASED_OFFSET";
        private const string CALDEDOR_GENERAL_OFFSET_STRING = "OFFSET_TYPE_GENERAL_OFFSET";
        private GlobalKeyword _keywordTurboMesh;
        private GlobalKeyword _keywordSimpleDistanceBasedOffset;
        private GlobalKeyword _keywordSimpleIncidenceBasedOffset;
        private GlobalKeyword _keywordGeneralOffset;
        /// <summary>
        /// Reused between calls to UpdateVisibilityBuffer and reallocated only when the incoming
        /// colour array changes length.
        /// </summary>
        private uint[] visibilityBuffer = null;

        private CaldedorUsersManager _caldedorUserManager = new CaldedorUsersManager();

        private ScanVisitorHandler _scanVisitorHandler = new ScanVisitorHandler();

        /// <summary>
        /// IDs of nodes currently shown, used to skip duplicate show or hide requests and to gate
        /// the per-frame camera update in Update.
        /// </summary>
        private List<string> _visibleCaldedorNodes = new List<string>();
        public static CaldedorInteractionManager Instance { get; private set; } = null;
        public Transform CaldedorVisitorHolder { get { return _caldedorVisitorHolder; } }

        public ScanVisitorHandler ScanVisitorHandler { get { return _scanVisitorHandler; } }

        public bool ProjectOpened { get { return _projectOpened; } }

        public bool ProjectRead { get { return _projectRead; } }

        public bool LoadError { get; private set; } = false;

        public Vector3 CaldedorOffset { get { return _workzonePositionalOffset; } }

        public bool ProjectContainsScans { get { return _projectContainsScans; } }

        public bool ProjectContainsModels { get { return _projectContainsModels; } }

        public Action<bool> HostStatusChanged;

        // Caldedor Values
        private bool _fovUpdate = false;

        private Vector3 _lastPosition = Vector3.zero;

        private Quaternion _lastRotation = Quaternion.identity;

        /// <summary>
        /// Holds position, rotation and field of view in the same y/z-swapped order that
        /// UpdateCamera sends to the Caldedor camera.
        /// </summary>
        private float[] _transformValues = new float[8];

        /// <summary>
        /// Vertical field of view in degrees, as Unity's Camera.fieldOfView reports it, captured
        /// once in Initialize.
        /// </summary>
        private float _initialFieldOfView = 60.0f;

        /// <summary>
        /// After Initialize or ChangeFOV this holds the horizontal field of view in radians,
        /// computed from the vertical degrees and the aspect ratio, and is what the Caldedor camera
        /// receives.
        /// </summary>
        private float _currentFieldOfViewValue = 1.69496527907f;

        /// <summary>
        /// Updated from the network presenter state; only the host gets the close-project button.
        /// </summary>
        private bool _isHost = true;

        /// <summary>
        /// Added to the Unity camera position to get the Caldedor camera position, and its negation
        /// places the data under _caldedorOffset, so scene and camera share one shift.
        /// </summary>
        private Vector3 _workzonePositionalOffset = Vector3.zero;

        /// <summary>
        /// Set as soon as OpenProject is called (before loading finishes) and cleared by
        /// CloseProject; DelayedProjectRequestHandler compares it with _targetProjectID.
        /// </summary>
        private string _openedProjectID = string.Empty;

        /// <summary>
        /// Latest project requested by the caller, with an empty string meaning none; it is
        /// overwritten on each request, so the most recent one wins.
        /// </summary>
        private string _targetProjectID = string.Empty;

        private bool _active = false;

        private bool _setup = false;
        private bool _firstNode = false;

        private RenderMode _meshRenderMode = RenderMode.RGB;

        private const string CALDEDOR_RGB_STRING = "COLOR_TYPE_CALDEDOR_RGB";
        private const string CALDEDOR_INTENSITY_STRING = "COLOR_TYPE_CALDEDOR_INTENSITY";
        private const string CALDEDOR_SURFACE_STRING = "COLOR_TYPE_CALDEDOR_SURFACE";
        private GlobalKeyword _keywordRGB;
        private GlobalKeyword _keywordIntensity;
        private GlobalKeyword _keywordSurface;

        /// <summary>
        /// Guards _workzoneOpened, which onWorkzoneOpened writes and MonitorWorkzoneOpen reads.
        /// </summary>
        private object _workzoneLock = new object();

        /// <summary>
        /// Both flags come from preferences in Awake; false for the layout offset means the offset
        /// is computed from the measured bounds of every scan and model instead.
        /// </summary>
        private bool _useLayoutOffset = true;
        private bool _loadAllWorkzones = true;
        /// <summary>
        /// False until the first node's box is measured; that first box starts
        /// _completeWorkzoneBounds and later boxes are encapsulated into it.
        /// </summary>
        private bool _boundsStarted = false;

        private Bounds _completeWorkzoneBounds = default;

        /// <summary>
        /// Stored delegate handed to MainThreadDispatcher.Call, so the callback can run work that
        /// needs Unity's main thread.
        /// </summary>
        private MainThreadDispatcher.Function _processWorkzoneDelegate;

        private MainThreadDispatcher.Function _caldedorToggleAvailabilityDelegate;

        /// <summary>
        /// Shared frame-time budget for every loading coroutine: when more than _thresholdMS
        /// milliseconds have elapsed, the coroutine yields one frame and restarts the timer, so a
        /// 20 ms read pauses while a 10 ms read carries on.
        /// </summary>
        private Stopwatch _timer = new Stopwatch();
        private int _thresholdMS = 17;

        private Caldedor.Viewer.Scene.Camera _caldedorCamera = null;

        /// <summary>
        /// Root of the WorkzoneNodeData tree built by ReadWorkzone; null before the first project
        /// is read.
        /// </summary>
        private WorkzoneNodeData _rootWorkzoneNodeData;

        private WorkzoneNodeData _activeWorkzoneNode;

        /// <summary>
        /// GameObject named after the root workzone; every scan and model handler is instantiated
        /// under it, so destroying it in CloseProject removes them all.
        /// </summary>
        private GameObject _projectRoot = null;

        private GameObject _caldedorBounds;
        private GameObject _caldedorBoundsBox;


        private float _startTime = 0f;

        // Caldedor Client
        private bool _projectOpened = false;

        private bool _projectRead = false;

        private bool _workzoneOpened = false;

        private bool _workzoneReady = false;

        private bool _openingProject = false;

        private bool _closingProject = false;

        /// <summary>
        /// The three flags mark busy periods; while any is set, new open or close requests are
        /// queued to DelayedProjectRequestHandler instead of running at once.
        /// </summary>
        private bool _processingQueuedProjectRequests = false;

        private bool _isInitialised = false;

        private Caldedor.Network.ClientSession _clientSession;

        private SceneHandler _sceneHandler;

        private bool _projectContainsScans = false;

        private bool _projectContainsModels = false;

        /// <summary>
        /// Tracks the state this class applied, which is separate from
        /// _scanVisitorHandler.TurboMeshState; OnTurboMeshStateChanged uses it to ignore repeats.
        /// </summary>
        private bool _turboMeshState = false;

        private Solrelia.GraphicsSettings.GraphicsSettingsManager _graphicsSettingsManager;

        /// <summary>
        /// URP asset in use before turbo mesh was switched on, restored when it is switched off or
        /// the object is destroyed.
        /// </summary>
        private Solrelia.URPAssetManagement.URPAssetTypeEnum _previousURPAssetType;

        /// <summary>
        /// Once true, no further camera updates are sent and the release path does not run again.
        /// </summary>
        private bool _caldedorReleased = false;

        /// <summary>
        /// Shows a workzone: generates its handlers if needed, shows it, and registers its scans
        /// with the scan visitor. When workzones are not all loaded up front, the workzone is first
        /// opened in the scene with a progress panel, which is closed at the end.
        /// </summary>
        public IEnumerator OpenWorkzone(WorkzoneNodeData workzone)
        {
            if (!_loadAllWorkzones)
            {
                yield return MonitorWorkzoneOpen(workzone,true);
            }
            yield return GenerateWorkzone(workzone);
            yield return workzone.ShowWorkzone();

            // Collects every scan ID in this workzone (GetAllScanNodeIDs takes the set by ref) so
            // the visitor can enable them in one call.
            HashSet<string> newVisibleScanIDs = new HashSet<string>();
            workzone.GetAllScanNodeIDs(ref newVisibleScanIDs);
            _scanVisitorHandler.ScanNodesEnabled(ref newVisibleScanIDs);

            // If no scan is being shown yet, the viewer jumps to the workzone's first scan;
            // otherwise the turbo-mesh node check runs against the current camera.
            if (!_scanVisitorHandler.CurrentlyShowingScan)
            {
                ScanVisitorIndicator firstScanIndicator = null;
                workzone.GetFirstScanNode(ref firstScanIndicator);
                if (firstScanIndicator != null)
                {
                    _scanVisitorHandler.MoveToScanLocation(firstScanIndicator);
                }
            }
            else
            {
                PerformTurboMeshNodeVisibilityCheck();
            }

            if (!_loadAllWorkzones)
            {
                _caldedorPanel.SetProgressPanel(1f);
            }
        }

        /// <summary>
        /// Hides a workzone. Whether the current scan belongs to it has to be checked before
        /// hiding, because once that scan is disabled the viewer must move to the nearest remaining
        /// scan.
        /// </summary>
        public IEnumerator CloseWorkzone(WorkzoneNodeData workzone)
        {
            bool disabledCurrentScanNode = false;
            string currentScanID = _scanVisitorHandler.CurrentScanIndicatorID;
            if (!string.IsNullOrEmpty(currentScanID))
            {
                disabledCurrentScanNode = workzone.ContainsScan(ref currentScanID);
            }
            if (disabledCurrentScanNode)
            {
                _scanVisitorHandler.DisableCurrentScanLocation();
            }
            workzone.HideWorkzone();

            HashSet<string> newHiddenScanIDs = new HashSet<string>();
            workzone.GetAllScanNodeIDs(ref newHiddenScanIDs);
            _scanVisitorHandler.ScanNodesDisabled(ref newHiddenScanIDs);

            // The viewer only moves when its own scan went away; turbo-mesh nodes are turned off
            // first so the move starts from a clean set. In any other case, visibility is just
            // rechecked.
            if (disabledCurrentScanNode)
            {
                if (_scanVisitorHandler.TurboMeshState)
                {
                    _scanVisitorHandler.DisableAllTurboMeshNodes();
                }
                _scanVisitorHandler.MoveToClosestScanNode();
            }
            else
            {
                PerformTurboMeshNodeVisibilityCheck();
            }
            yield return null;
        }

        /// <summary>
        /// The output is null when no project tree has been read; otherwise the lookup is delegated
        /// to the root node.
        /// </summary>
        public void GetWorkzoneNodeDataByID(ref string workzoneNodeID, out WorkzoneNodeData workzoneNodeData)
        {
            workzoneNodeData = null;
            if (_rootWorkzoneNodeData != null)
            {
                _rootWorkzoneNodeData.GetWorkzoneNodeDataByID(ref workzoneNodeID, out workzoneNodeData);
            }
        }

        /// <summary>
        /// Unity takes the value as vertical degrees, while the Caldedor camera gets horizontal
        /// radians: 2·atan(tan(v/2)·aspect). For example, 60° at 16:9 gives tan(30°)=0.577, times
        /// 1.778 is 1.026, atan is 0.798, doubled is 1.597 rad. _fovUpdate marks the change for
        /// UpdateCamera.
        /// </summary>
        public void ChangeFOV(float value)
        {
            _currentFieldOfViewValue = value;
            _camera.fieldOfView = _currentFieldOfViewValue;
            _caldedorRenderTargetCapture.SetRenderCaptureCameraFOV(_currentFieldOfViewValue);
            _currentFieldOfViewValue = Mathf.Atan(Mathf.Tan(_currentFieldOfViewValue * Mathf.Deg2Rad * 0.5f) * _camera.aspect) * 2.0f;
            _fovUpdate = true;
        }

        /// <summary>
        /// Turns off the keyword of the current mode before turning on the new one, so only one
        /// colour keyword stays active; passing the current mode turns it off and on again. The
        /// minimap camera is refreshed afterwards so it picks up the new keywords.
        /// </summary>
        public void ChangeRenderMode(RenderMode newRenderMode)
        {
            switch (_meshRenderMode)
            {
                case RenderMode.RGB:
                    SetShaderKeywordState(_keywordRGB, false);
                    break;

                case RenderMode.Intensity:
                    SetShaderKeywordState(_keywordIntensity, false);
                    break;

                case RenderMode.Surface:
                    SetShaderKeywordState(_keywordSurface, false);
                    break;
            }
            _meshRenderMode = newRenderMode;
            switch (_meshRenderMode)
            {
                case RenderMode.RGB:
                    SetShaderKeywordState(_keywordRGB, true);
                    break;

                case RenderMode.Intensity:
                    SetShaderKeywordState(_keywordIntensity, true);
                    break;

                case RenderMode.Surface:
                    SetShaderKeywordState(_keywordSurface, true);
                    break;
            }
            _minimapManager.UpdateCamera();
        }

        /// <summary>
        /// Idempotent setup, called from OpenProject on each open. It adopts the main camera,
        /// converts its field of view as ChangeFOV does, initialises the Caldedor manager if
        /// needed, builds the SceneHandler over the client session and wires the project callbacks.
        /// No camera pose reaches Caldedor before this runs.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialised)
            {
                return;
            }

            _camera = Camera.main;
            _currentFieldOfViewValue = _camera.fieldOfView;
            _caldedorRenderTargetCapture.SetRenderCaptureCameraFOV( _currentFieldOfViewValue );
            _initialFieldOfView = _currentFieldOfViewValue;
            _caldedorPanel.SetCameraFOV(_initialFieldOfView);
            _currentFieldOfViewValue = Mathf.Atan(Mathf.Tan(_currentFieldOfViewValue * Mathf.Deg2Rad * 0.5f) * _camera.aspect) * 2.0f;

            _unityCamera = _camera.transform;
            _scanVisitorHandler.SetUserTransform(_unityCamera);
            // worldPositionStays is false, so the light keeps its local offset and now moves with
            // the camera.
            _caldedorPointLight.transform.SetParent(_unityCamera, false);

            if (!_caldedorManager.IsInitialised)
            {
                _caldedorManager.InitializeCaldedorManager();
            }

            _clientSession = _caldedorManager.ClientSession;
            // The SceneHandler receives this object as its callback target; updateMeshPart and
            // onWorkzoneOpened reach this class through it.
            _sceneHandler = new SceneHandler(this, ref _clientSession);

            _caldedorManager.ProjectOpenedAction = OnProjectOpened;
            _caldedorManager.ProjectErrorAction = ProjectError;

            // The fixed 1920x1080 screen size and 0.1–1000 clip range set here are not changed
            // again; the pose and field of view are overwritten on each UpdateCamera.
            _caldedorCamera = new Caldedor.Viewer.Scene.Camera();

            _caldedorCamera.mode = Caldedor.Viewer.Scene.Camera.Mode.Perspective;
            _caldedorCamera.pose = new Caldedor.Data.Pose();

            _caldedorCamera.fieldOfView = new Caldedor.Utils.Option<float>(1.0f);
            _caldedorCamera.viewToWorldScale = new Caldedor.Utils.Option<float>();
            _caldedorCamera.screenWidth = 1920;
            _caldedorCamera.screenHeight = 1080;
            _caldedorCamera.near = 0.1f;
            _caldedorCamera.far = 1000.0f;

            _isInitialised = true;
        }

        /// <summary>
        /// _targetProjectID is always recorded first, so a queued handler that is already running
        /// will pick up this newest request.
        /// </summary>
        public void OpenCaldedorProject(string projectID)
        {
            _targetProjectID = projectID;
            if (_openingProject || _closingProject || _processingQueuedProjectRequests)
            {
                StartCoroutine(DelayedProjectRequestHandler());
                return;
            }
            OpenProject(projectID);
        }

        /// <summary>
        /// Clears the target and closes right away when idle, then clears material instances; when
        /// busy, the close is left to the queued handler.
        /// </summary>
        public IEnumerator CloseCaldedorProject()
        {
            _targetProjectID = string.Empty;
            if (_openingProject || _closingProject || _processingQueuedProjectRequests)
            {
                StartCoroutine(DelayedProjectRequestHandler());
                yield break;
            }
            yield return CloseProject();
            _materialManager.ClearMaterialInstances();
        }

        /// <summary>
        /// The scene handler and mesh processor are told only on a real change, using the list to
        /// skip repeats; the minimap camera is refreshed in every case.
        /// </summary>
        public void SetCaldedorNodeState(string node, bool visible)
        {
            if (visible)
            {
                if (!_visibleCaldedorNodes.Contains(node))
                {
                    _visibleCaldedorNodes.Add(node);
                    _sceneHandler.showNode(node);
                    _meshPartProcessor.NodeVisibilityChanged(node, visible, true);
                }
            }
            else
            {
                if (_visibleCaldedorNodes.Contains(node))
                {
                    _visibleCaldedorNodes.Remove(node);
                    _sceneHandler.hideNode(node);
                    _meshPartProcessor.NodeVisibilityChanged(node, visible, true);
                }
            }
            _minimapManager.UpdateCamera();
        }

        public void SetCaldedorLightingState(bool enabled)
        {
            // While Caldedor lighting is on, Unity lights stop using linear intensity, and the
            // point light attached to the camera is enabled.
            GraphicsSettings.lightsUseLinearIntensity = !enabled;
            _caldedorPointLight.enabled = enabled;
        }

        public void SetCADModelVisibility(bool isOn)
        {
            BaseComponentManager.Instance.DefaultStation.gameObject.SetActive(isOn);
        }

        public void SetCaldedorProjectVisibility(bool isOn)
        {
            _caldedorDataHolder.gameObject.SetActive(isOn);
        }

        public void SetCaldedorScanOpacityValue(float opacity)
        {
            _materialManager.AlterScanOpacity(opacity);
        }

        public void SetCaldedorModelOpacityValue(float opacity)
        {
            _materialManager.AlterModelOpacity(opacity);
        }

        /// <summary>
        /// Switching on records the URP asset in use so that switching off can restore it. Repeated
        /// calls with the same state return early, which keeps the minimap events from being
        /// subscribed twice. The minimap subscriptions let the turbo-mesh keyword be turned off
        /// just while the minimap renders.
        /// </summary>
        public void OnTurboMeshStateChanged(bool state)
        {
            if (_turboMeshState == state)
            {
                return;
            }
            if (!_turboMeshState)
            {
                _previousURPAssetType = _graphicsSettingsManager.CurrentInUseURPAssetType;
            }
            _turboMeshState = state;
            _graphicsSettingsManager.ChangeInUseURPAsset(_turboMeshState ? Solrelia.URPAssetManagement.URPAssetTypeEnum.Caldedor : _previousURPAssetType);
            _caldedorRenderTargetCapture.SetRenderCaptureState(_turboMeshState);
            _navigationBehaviour.OnTurboMeshStateChanged(state);
            if (_scanVisitorHandler != null)
            {
                _scanVisitorHandler.OnTurboMeshStateChanged(state);
            }
            SetShaderKeywordState(_keywordTurboMesh, state);
            if (state)
            {
                _minimapManager.OnBeforeMinimapRender += OnBeforeMinimapRender;
                _minimapManager.OnAfterMinimapRender += OnAfterMinimapRender;
            }
            else
            {
                _minimapManager.OnBeforeMinimapRender -= OnBeforeMinimapRender;
                _minimapManager.OnAfterMinimapRender -= OnAfterMinimapRender;
            }
            _minimapManager.UpdateCamera();
        }

        /// <summary>
        /// Marks the project as opening and not yet open, then asks the manager to open it. The
        /// work continues asynchronously through OnProjectOpened, and _openingProject stays true
        /// until ProcessWorkzoneCoroutine finishes or ProjectError fires.
        /// </summary>
        private void OpenProject(string projectID)
        {
            _openingProject = true;
            SetProjectOpenedState(false);

            _startTime = Time.time;

            _caldedorPanel.SetProgressPanel(0f, "Opening Caldedor");
            Initialize();

            if (_caldedorManager != null)
            {
                _caldedorManager.OpenProject(projectID);
            }

            _caldedorPanel.Initialise(_scanVisitorHandler);

            _caldedorPanel.SetPanelIsShowing(false);
            _caldedorPanel.SetPanelIsAvailable(true);

            // Set before loading finishes, so DelayedProjectRequestHandler treats the project as
            // open as soon as the request is sent.
            _openedProjectID = projectID;
        }

        /// <summary>
        /// Teardown order matters. The opened state and _workzoneReady are cleared first so Update
        /// stops pushing camera poses. The current scan is disabled before indicators and the
        /// project root are destroyed. Panels are reset, the manager closes the project, and the
        /// offset, node list and content flags go back to their empty values.
        /// </summary>
        private IEnumerator CloseProject()
        {
            SetProjectOpenedState(false);

            _caldedorPanel.SetProgressPanel(0f, "Closing Project");

            _closingProject = true;

            _workzoneReady = false;
            if (_activeWorkzoneNode != null)
            {
                _scanVisitorHandler.DisableCurrentScanLocation();
                _activeWorkzoneNode.HideWorkzone();
            }
            
            _scanVisitorHandler.Clear();
            _timer.Restart();
            if (_rootWorkzoneNodeData != null)
            {
                // Destroys only the scan indicators across the tree; the handler GameObjects go
                // with _projectRoot on the next line.
                yield return DestroyWorkzone(_rootWorkzoneNodeData);
            }
            Destroy(_projectRoot);
            _caldedorPanel.ResetCaldedorPanel();
            _caldedorPanel.SetPanelIsAvailable(false);

            _caldedorTagExplorerPanel.ResetPanel();
            _caldedorTagExplorerPanel.SetPanelIsAvailable(false);

            _caldedorManager.CloseProject();
            _openedProjectID = string.Empty;
            _activeWorkzoneNode = null;
            _visibleCaldedorNodes.Clear();
            _caldedorOffset.transform.position = Vector3.zero;
            _projectContainsScans = false;
            _projectContainsModels = false;
            _meshPartProcessor.StopProcessing();

            _caldedorRenderTargetCapture.SetRenderCaptureState(false);

            _caldedorUserManager.Clear();

            _caldedorPanel.SetProgressPanel(1f);

            _closingProject = false;

            // The visitor's turbo-mesh state, navigation and minimap hooks are reset here, which
            // puts the next project's turbo-mesh off for those components.
            if (_scanVisitorHandler.TurboMeshState)
            {
                _scanVisitorHandler.OnTurboMeshStateChanged(false);
                if (_navigationBehaviour != null)
                {
                    _navigationBehaviour.OnTurboMeshStateChanged(false);
                }
                if (_minimapManager != null)
                {
                    _minimapManager.OnBeforeMinimapRender -= OnBeforeMinimapRender;
                    _minimapManager.OnAfterMinimapRender -= OnAfterMinimapRender;
                }
            }
            
            _caldedorPanel.SetCaldedorLighting(false);
        }

        /// <summary>
        /// Runs until the opened project matches the target, waiting out any open or close in
        /// progress. Each pass closes when the target is empty or some project is already open, and
        /// otherwise opens the target. Trace for "A" open and "B" requested: first pass closes "A",
        /// second opens "B", which sets the opened ID to "B" at once and ends the loop.
        /// </summary>
        private IEnumerator DelayedProjectRequestHandler()
        {
            _processingQueuedProjectRequests = true;
            while(_openedProjectID != _targetProjectID)
            {
                while(_openingProject || _closingProject)
                {
                    yield return null;
                }
                // This condition reduces to "target is empty, or a project is currently open".
                if (string.IsNullOrEmpty(_targetProjectID) || (!string.IsNullOrEmpty(_targetProjectID) && !string.IsNullOrEmpty(_openedProjectID)))
                {
                    yield return CloseProject();
                }
                else
                {
                    OpenProject(_targetProjectID);
                }
            }
            _processingQueuedProjectRequests = false;
        }

        /// <summary>
        /// The argument arrives as a boxed bool through the dispatcher's object parameter.
        /// </summary>
        private void CaldedorToggleAvailabilityFunction(object availablity)
        {
            _caldedorPanel.SetPanelIsAvailable((bool)availablity);
        }

        /// <summary>
        /// Runs on the main thread via the dispatcher; the object must be a Workzone or the cast
        /// throws.
        /// </summary>
        private void ProcessWorkzoneFunction(object workzoneObject)
        {
            Workzone workzone = (Workzone)workzoneObject;
            StartCoroutine(ProcessWorkzoneCoroutine(workzone));
        }

        /// <summary>
        /// Main load sequence after the manager reports the project. It reads the workzone tree,
        /// computes counts, parents the project root and applies either the measured-bounds offset
        /// or the negated layout scenery offset. It then builds the workzone UI, optionally opens
        /// the root workzone, and finally starts mesh-part processing and marks the project open.
        /// Elapsed times of each stage are written to the error log.
        /// </summary>
        private IEnumerator ProcessWorkzoneCoroutine(Workzone workzone)
        {
            // Start resumes the stopwatch instead of resetting it, so any time already on it
            // counts toward the first frame budget.
            _timer.Start();

            _caldedorPanel.SetProgressPanel(0f, "Reading Scans");
            _caldedorPanel.ShowPanel();

            float processStartTime = Time.time;
            Debug.LogErrorFormat("Time to Open the Project : {0}", processStartTime - _startTime);

            //Setup the bounds instantiation
            if (!_useLayoutOffset)
            {
                // The bounds prefab is cloned only for bounds-based offsetting;
                // CalculateCaldedorBounds needs _caldedorBounds and its box child to exist before
                // ReadWorkzone runs.
                _caldedorBounds = Instantiate(_caldedorBoundsObject);
                _caldedorBoundsBox = _caldedorBounds.transform.GetChild(0).gameObject;
                _boundsStarted = false;
                _completeWorkzoneBounds = default;
            }

            yield return ReadWorkzone(workzone, null);
            _rootWorkzoneNodeData.CalculateChildScanNodesCount();

            _projectRoot.transform.SetParent(_caldedorDataHolder);
            _projectRoot.transform.localPosition = Vector3.zero;
            _projectRoot.transform.localScale = Vector3.one;

            if (!_useLayoutOffset)
            {
                _caldedorBounds.transform.parent = _caldedorOffset;

                // The scale of the unit box parent is set to the combined size and its position to
                // the combined centre, so the box shows the whole project's extent; the child box
                // is reset to identity.
                _caldedorBounds.transform.localScale = _completeWorkzoneBounds.size;
                _caldedorBounds.transform.position = _completeWorkzoneBounds.center;

                _caldedorBoundsBox.transform.localPosition = Vector3.zero;
                _caldedorBoundsBox.transform.localEulerAngles = Vector3.zero;
                _caldedorBoundsBox.transform.localScale = Vector3.one;

                CalculateCaldedorOffset();
            }
            else
            {
                Vector3 layoutOffset = BaseComponentManager.Instance.SceneryOffset;

                // With scenery offset (5, 0, 3) the stored offset is (-5, 0, -3) and the data
                // moves by +(5, 0, 3); the camera gets the same (-5, 0, -3) added, so a camera at
                // (0, 1.6, 0) maps to (-5, 1.6, -3).
                _workzonePositionalOffset = -layoutOffset;
                _caldedorOffset.transform.localPosition -= _workzonePositionalOffset;
            }

            float readTime = Time.time;
            Debug.LogErrorFormat("Time to Read the Project : {0}", readTime - processStartTime);

            _caldedorPanel.LoadWorkzoneUI(_rootWorkzoneNodeData);
            _projectRead = true;

            if (_thresholdMS < _timer.ElapsedMilliseconds)
            {
                yield return null;
                _timer.Restart();
            }

            float workzoneUITime = Time.time;
            Debug.LogErrorFormat("Time to Create the Project UI : {0}", workzoneUITime - readTime);

            // In load-all mode the root workzone is opened in the scene here once, without its own
            // progress panel; otherwise each workzone is opened on demand in OpenWorkzone.
            if (_loadAllWorkzones)
            {
                yield return StartCoroutine(MonitorWorkzoneOpen(_rootWorkzoneNodeData,false));
            }
            _caldedorPanel.SetCaldedorVisibilityState(true);

            _caldedorPanel.SetProgressPanel(1f);
            _workzoneReady = true;

            if (_thresholdMS < _timer.ElapsedMilliseconds)
            {
                yield return null;
                _timer.Restart();
            }

            // Mesh parts that arrive through updateMeshPart are queued to the processor, which
            // only starts consuming them at this point.
            _meshPartProcessor.StartProcessing();
            SetProjectOpenedState(true);
            _openingProject = false;
            _timer.Stop();

            _caldedorUserManager.RequestUsers(ref _clientSession);

            _caldedorTagExplorerPanel.RefreshTagsListing();
        }

        /// <summary>
        /// Requests the workzone open in the scene and polls a flag until onWorkzoneOpened sets it.
        /// _workzoneOpened is first seeded from the node, so an already opened workzone ends the
        /// loop on the first pass. Once open, the workzone is hidden in the scene, and later
        /// ShowWorkzone calls decide what is visible.
        /// </summary>
        private IEnumerator MonitorWorkzoneOpen(WorkzoneNodeData workzone, bool showProgressPanel = true)
        {
            if (showProgressPanel)
            {
                _caldedorPanel.SetProgressPanel(0f, "Opening Workzone");
            }
            float startTime = Time.time;

            _workzoneOpened = workzone.WorkzoneOpened;

            _sceneHandler.openWorkzone(_openedProjectID, workzone.ID);
            Debug.LogError("Awaiting Workzone Opened");

            bool workzoneOpened = false;
            // The workzone-opened flag is set by onWorkzoneOpened, which may come from another
            // thread, so it is read under _workzoneLock. TryEnter avoids blocking the main thread.
            // Each pass that does not yet see the flag yields one frame.
            do
            {
                if (Monitor.TryEnter(_workzoneLock))
                {
                    if (_workzoneOpened)
                    {
                        workzoneOpened = true;
                        Monitor.Exit(_workzoneLock);
                    }
                    else
                    {
                        Monitor.Exit(_workzoneLock);
                        if (_thresholdMS < _timer.ElapsedMilliseconds)
                        {
                            yield return null;
                            _timer.Restart();
                        }
                    }
                }
                if (!workzoneOpened)
                {
                    yield return null;
                    _timer.Restart();
                }
            } while (!workzoneOpened);
            Debug.LogError("Workzone Opened");
            float openWorkzoneTime = Time.time;
            Debug.LogErrorFormat("Time to Open the Workzone : {0}", openWorkzoneTime - startTime);
            // Hidden straight after opening; OpenWorkzone shows it later through ShowWorkzone.
            workzone.HideWorkzoneInScene(_sceneHandler);

            if (_thresholdMS < _timer.ElapsedMilliseconds)
            {
                yield return null;
                _timer.Restart();
            }
            float hideWorkzoneTime = Time.time;
            Debug.LogErrorFormat("Time to Hide the Workzone : {0}", hideWorkzoneTime - openWorkzoneTime);
        }

        /// <summary>
        /// Places the data so the combined bounds' horizontal centre and lowest point land at the
        /// origin. For example, centre (10, 2, -4) with min.y -1 gives an offset of (10, -1, -4)
        /// and a local position of (-10, 1, -4 negated to 4), that is (-10, 1, 4).
        /// </summary>
        private void CalculateCaldedorOffset()
        {
            _caldedorOffset.transform.position = Vector3.zero;
            _workzonePositionalOffset = new Vector3(_completeWorkzoneBounds.center.x, _completeWorkzoneBounds.min.y, _completeWorkzoneBounds.center.z);
            _caldedorOffset.transform.localPosition = -_workzonePositionalOffset;
        }

        /// <summary>
        /// The close button is shown only when a project is open and this client is the host.
        /// </summary>
        private void SetProjectOpenedState(bool projectOpened)
        {
            _projectOpened = projectOpened;
            _caldedorPanel.SetCloseProjectButtonAvailability(_projectOpened && _isHost);
        }

        /// <summary>
        /// Converts the Unity camera pose into Caldedor space and sends it when something changed.
        /// Position counts as changed beyond 0.1 units and rotation beyond 5 degrees; smaller moves
        /// keep the last committed values, so small jitter sends nothing. With firstUpdate every
        /// part is treated as changed and the stored values are sent as they are.
        /// </summary>
        private void UpdateCamera(bool firstUpdate = false, bool forceUpdate = true)
        {
            bool dirty = false;
            bool positionDirty = true;
            bool rotationDirty = true;
            bool fovDirty = true;

            if (_camera != null && _caldedorCameraTransform != null)
            {
                if (!firstUpdate)
                {
                    // In table-top mode the camera is lowered by 0.8 and scaled by 10 before the
                    // offset is added; a camera at (1, 1.3, 2) with zero offset maps to (10, 5,
                    // 20).
                    if (LayoutBehaviour.Instance.IsTableTop)
                    {
                        Vector3 scaledDown = _unityCamera.position - new Vector3(0f, 0.8f, 0f);
                        _caldedorCameraTransform.position = (scaledDown * 10f) + _workzonePositionalOffset;
                    }
                    else
                    {
                        _caldedorCameraTransform.position = _unityCamera.position + _workzonePositionalOffset;
                    }
                    

                    if (Vector3.Distance(_caldedorCameraTransform.position, _lastPosition) > 0.1f)
                    {
                        _lastPosition = _caldedorCameraTransform.position;
                    }
                    else
                    {
                        positionDirty = false;
                    }

                    // Yaw is negated, which matches the y/z swap applied to the translation and
                    // quaternion below.
                    _caldedorCameraTransform.eulerAngles = new Vector3(_unityCamera.eulerAngles.x, -_unityCamera.eulerAngles.y, _unityCamera.eulerAngles.z);

                    if (Quaternion.Angle(_caldedorCameraTransform.rotation, _lastRotation) > 5f)
                    {
                        _lastRotation = _caldedorCameraTransform.rotation;
                    }
                    else
                    {
                        rotationDirty = false;
                    }

                    if (_currentFieldOfViewValue == _caldedorCamera.fieldOfView.value)
                    {
                        fovDirty = false;
                    }
                }
                // forceUpdate makes the send happen even with no change; Update passes false,
                // while PerformTurboMeshNodeVisibilityCheck relies on the default true.
                dirty = positionDirty || rotationDirty || fovDirty || forceUpdate;

                _transformValues[0] = _lastPosition.x;
                _transformValues[1] = _lastPosition.z;
                _transformValues[2] = _lastPosition.y;
                _transformValues[3] = _lastRotation.x;
                _transformValues[4] = _lastRotation.z;
                _transformValues[5] = _lastRotation.y;
                _transformValues[6] = _lastRotation.w;
                _transformValues[7] = _currentFieldOfViewValue;

                _fovUpdate = false;

                // Caldedor receives y and z swapped relative to Unity, for both position and
                // quaternion components.
                _caldedorCamera.pose.translation = new Translation(_lastPosition.x, _lastPosition.z, _lastPosition.y);
                _caldedorCamera.pose.quaternion = new CaldedorQuaternion(_lastRotation.x, _lastRotation.z, _lastRotation.y, _lastRotation.w);
                _caldedorCamera.fieldOfView = _currentFieldOfViewValue;

                if (_sceneHandler != null && !_caldedorReleased && dirty)
                {
                    _sceneHandler.updateCamera(_caldedorCamera);
                }
            }
        }

        /// <summary>
        /// Bound to HostStatusChanged in Awake, so it runs on each presenter change raised through
        /// OnPresenterStateChanged.
        /// </summary>
        private void OnHostStatusChanged(bool isHost)
        {
            _caldedorPanel.SetCloseProjectButtonAvailability(_projectOpened && _isHost);
        }

        private void OnPresenterStateChanged(bool isHost)
        {
            _isHost = isHost;
            if (HostStatusChanged != null)
            {
                HostStatusChanged(isHost);
            }
        }

        /// <summary>
        /// Forces a camera send first so the closest-node search uses the current position; it runs
        /// after teleports and workzone changes.
        /// </summary>
        private void PerformTurboMeshNodeVisibilityCheck()
        {
            UpdateCamera(false);
            if (_scanVisitorHandler.TurboMeshState)
            {
                _scanVisitorHandler.FindClosestScanNodes();
            }
        }

        /// <summary>
        /// Maps the mode to its keyword string and enables or disables it through the string-based
        /// Shader API.
        /// </summary>
        private void SetVertManipModeState(VertManipMode vertManipMode, bool state)
        {
            string modeKeyword = "";
            switch (vertManipMode)
            {
                case VertManipMode.DistanceBasedOffset:
                    modeKeyword = CALDEDOR_DISTANCE_BASED_OFFSET_STRING;
                    break;
                case VertManipMode.IncidenceBasedOffset:
                    modeKeyword = CALDEDOR_INCIDENCE_BASED_OFFSET_STRING;
                    break;
                case VertManipMode.GeneralOffset:
                    modeKeyword = CALDEDOR_GENERAL_OFFSET_STRING;
                    break;
            }
            if (state)
            {
                Shader.EnableKeyword(modeKeyword);
            }
            else
            {
                Shader.DisableKeyword(modeKeyword);
            }
            

        }

        /// <summary>
        /// Together with OnAfterMinimapRender this brackets each minimap render, turning the
        /// turbo-mesh keyword off and then back on so the minimap draws without it.
        /// </summary>
        private void OnBeforeMinimapRender()
        {
            if (_scanVisitorHandler.TurboMeshState)
            {
                SetShaderKeywordState(_keywordTurboMesh, false);
            }
        }

        private void OnAfterMinimapRender()
        {
            if (_scanVisitorHandler.TurboMeshState)
            {
                SetShaderKeywordState(_keywordTurboMesh, true);
            }
        }

        private void SetShaderKeywordState(GlobalKeyword keyword, bool state)
        {
            Shader.SetKeyword(keyword, state);
        }

        //Caldedor Callback
        public void OnProjectOpened(Workzone workzone)
        {
            // Hands the workzone to the main-thread dispatcher so ProcessWorkzoneFunction starts
            // its coroutine on Unity's main thread.
            MainThreadDispatcher.Instance.Call(_processWorkzoneDelegate, workzone);
        }

        //Caldedor Callback
        public void ProjectError(string error_description)
        {
            LoadError = true;
            SetProjectOpenedState(true); //This prevents double requests
            // Also releases queued requests, which wait on _openingProject, and LoadError lets
            // callers see the failure.
            _openingProject = false;
        }

        //Caldedor Callback
        public void updateMeshPart(MeshPart meshPart)
        {
            // The mesh part is queued; it is consumed once processing has started in
            // ProcessWorkzoneCoroutine.
            _meshPartProcessor.AddForProcessing(ref meshPart);
        }

        //Caldedor Callback
        public void onWorkzoneOpened()
        {
            // Taken under the same lock that MonitorWorkzoneOpen uses with TryEnter, so the flag
            // is never read while being written.
            lock (_workzoneLock)
            {
                _workzoneOpened = true;
            }
        }

        /// <summary>
        /// Every error is logged with its description; none of the listed error types triggers any
        /// further action.
        /// </summary>
        public void onError(Caldedor.Viewer.Error error_type, string error_description)
        {
            UnityEngine.Debug.LogErrorFormat("Caldedor Scene Error : {0}", error_description);
            switch (error_type)
            {
                case Caldedor.Viewer.Error.scene_file_not_found:
                    break;

                case Caldedor.Viewer.Error.scene_modification_too_old:
                    break;

                case Caldedor.Viewer.Error.unknown_node:
                    break;

                case Caldedor.Viewer.Error.workzone_not_opened:
                    break;

                case Caldedor.Viewer.Error.file_corrupted_or_missing:
                    break;
            }
        }

        /// <summary>
        /// Recursively mirrors the Caldedor workzone tree. The root gets depth 0 and creates the
        /// project root GameObject, while each child workzone gets its parent's depth plus one and
        /// is linked both ways. Children that are not workzones, scans or models are skipped, and
        /// each collection is sorted after its children are added.
        /// </summary>
        private IEnumerator ReadWorkzone(Workzone workzone, WorkzoneNodeData parentCaldedorNode)
        {
            WorkzoneNodeData caldedorNodeData = new WorkzoneNodeData(CaldedorNodeType.Workzone, workzone.id, workzone.name, parentCaldedorNode != null ? parentCaldedorNode.WorkzoneDepth + 1 : 0);

            if (parentCaldedorNode == null)
            {
                _rootWorkzoneNodeData = caldedorNodeData;
                _projectRoot = new GameObject(workzone.name);
            }
            else
            {
                parentCaldedorNode.AddChildWorkzoneNode(caldedorNodeData);
                caldedorNodeData.SetParentWorkzoneNode(parentCaldedorNode);
            }

            foreach (var child in workzone.children)
            {
                if (child is Workzone)
                {
                    yield return ReadWorkzone(child as Workzone, caldedorNodeData);
                }
                else if (child is Scan)
                {
                    ReadScan(child as Scan, caldedorNodeData);
                }
                else if (child is Model)
                {
                    ReadModel(child as Model, caldedorNodeData);
                }
                if (_thresholdMS < _timer.ElapsedMilliseconds)
                {
                    yield return null;
                    _timer.Restart();
                }
            }

            caldedorNodeData.SortWorkzoneCollections();

            if (_thresholdMS < _timer.ElapsedMilliseconds)
            {
                yield return null;
                _timer.Restart();
            }
        }

        /// <summary>
        /// Wraps the scan in node data under its workzone, adds its box to the combined bounds only
        /// in bounds-offset mode (the only mode where the bounds objects exist), and records that
        /// the project has scans.
        /// </summary>
        private void ReadScan(Scan scan, WorkzoneNodeData parentCaldedorNode)
        {
            CaldedorNodeData caldedorNodeData = new CaldedorNodeData(CaldedorNodeType.Scan, scan);

            parentCaldedorNode.AddChildNode(caldedorNodeData);

            if (!_useLayoutOffset)
            {
                CalculateCaldedorBounds(scan.originalPose, scan.boundingBox, scan.name);
            }
            _projectContainsScans = true;
        }

        /// <summary>
        /// Same as ReadScan for models, setting the models flag instead.
        /// </summary>
        private void ReadModel(Model model, WorkzoneNodeData parentCaldedorNode)
        {
            CaldedorNodeData caldedorNodeData = new CaldedorNodeData(CaldedorNodeType.Model, model);

            parentCaldedorNode.AddChildNode(caldedorNodeData);

            if (!_useLayoutOffset)
            {
                CalculateCaldedorBounds(model.originalPose, model.boundingBox, model.name);
            }
            _projectContainsModels = true;
        }

        /// <summary>
        /// Depth-first build that does child workzones before this workzone's own nodes. The
        /// generated flag makes repeat calls return at once, so reopening a workzone does not
        /// duplicate handlers.
        /// </summary>
        private IEnumerator GenerateWorkzone(WorkzoneNodeData workzone)
        {
            if (workzone.WorkzoneGenerated)
            {
                yield break;
            }

            for (int i = 0; i < workzone.ChildWorkzones.Count; i++)
            {
                yield return GenerateWorkzone(workzone.ChildWorkzones[i]);              
            }

            for (int i = 0; i < workzone.ChildCaldedorNodes.Count; i++)
            {
                yield return GenerateICaldedorUpdatable(workzone.ChildCaldedorNodes[i],workzone);
            }
            workzone.WorkzoneGenerationComplete();

            if (_thresholdMS < _timer.ElapsedMilliseconds)
            {
                yield return null;
                _timer.Restart();
            }
        }

        /// <summary>
        /// Instantiates the matching handler under the project root, applies the node pose and
        /// links node data, workzone and mesh processor to it. Only scans wait for their creation
        /// coroutine; models are done once registered.
        /// </summary>
        private IEnumerator GenerateICaldedorUpdatable(CaldedorNodeData caldedorNodeData, WorkzoneNodeData parentWorkzone)
        {
            switch (caldedorNodeData.NodeType)
            {
                case CaldedorNodeType.Scan:
                    ScanHandler scanHandler = Instantiate(_caldedorScanHandler, _projectRoot.transform);

                    scanHandler.SetCaldedorNodeData(caldedorNodeData);

                    CaldedorHelpers.SetCaldedorNodePose(scanHandler.transform, caldedorNodeData.Pose);

                    caldedorNodeData.SetCaldedorUpdatableReference(scanHandler);
                    scanHandler.Initialize(parentWorkzone);
                    scanHandler.SetScanVisitorHandler(_scanVisitorHandler);
                    parentWorkzone.AddCaldedorUpdatable(scanHandler);
                    _meshPartProcessor.AddCaldedorNodeEntry(scanHandler);
                    if (_thresholdMS < _timer.ElapsedMilliseconds)
                    {
                        yield return null;
                        _timer.Restart();
                    }

                    yield return scanHandler.CreateScan();
                    break;

                case CaldedorNodeType.Model:
                    ModelHandler modelHandler = Instantiate(_caldedorModelHandler, _projectRoot.transform);

                    modelHandler.SetCaldedorNodeData(caldedorNodeData);

                    CaldedorHelpers.SetCaldedorNodePose(modelHandler.transform, caldedorNodeData.Pose);

                    caldedorNodeData.SetCaldedorUpdatableReference(modelHandler);
                    modelHandler.Initialize(parentWorkzone);
                    parentWorkzone.AddCaldedorUpdatable(modelHandler);
                    _meshPartProcessor.AddCaldedorNodeEntry(modelHandler);
                    if (_thresholdMS < _timer.ElapsedMilliseconds)
                    {
                        yield return null;
                        _timer.Restart();
                    }
                    break;
            }
        }

        /// <summary>
        /// Walks child workzones first, then destroys this workzone's scan indicators.
        /// </summary>
        private IEnumerator DestroyWorkzone(WorkzoneNodeData workzone)
        {
            for (int i = 0; i < workzone.ChildWorkzones.Count; i++)
            {
                yield return DestroyWorkzone(workzone.ChildWorkzones[i]);
            }

            foreach (var indicator in workzone.ScanVisitorIndicators)
            {
                indicator.DestroyScanIndicator();
            }

            if (_thresholdMS < _timer.ElapsedMilliseconds)
            {
                yield return null;
                _timer.Restart();
            }
        }

        /// <summary>
        /// Poses the bounds object like the node, then sizes its child box from the node's bounding
        /// box with y and z swapped. For example, x 0..4, y 2..6, z 1..3 gives centre (2, 2, 4) and
        /// scale (4, 2, 4). The box renderer's world bounds then start or grow the combined project
        /// bounds.
        /// </summary>
        private void CalculateCaldedorBounds(Caldedor.Data.Pose pose, Caldedor.Data.BoundingBox nodeBounds, string name=null)
        {
            CaldedorHelpers.SetCaldedorNodePose(_caldedorBounds.transform, pose);

            Vector3 center = new Vector3((nodeBounds.xMin + nodeBounds.xMax) / 2f, (nodeBounds.zMin + nodeBounds.zMax) / 2f, (nodeBounds.yMin + nodeBounds.yMax) / 2f);
            Vector3 boundsScale = new Vector3(nodeBounds.xMax - nodeBounds.xMin, nodeBounds.zMax - nodeBounds.zMin, nodeBounds.yMax - nodeBounds.yMin);
            // Empty boxes can have infinite min/max values, which give an infinite size. Scaling
            // to zero and centring at the origin stops that from poisoning the encapsulated
            // project bounds.
            if (float.IsInfinity(boundsScale.x) || float.IsInfinity(boundsScale.y) || float.IsInfinity(boundsScale.z))
            {
                boundsScale = Vector3.zero;
                center = Vector3.zero;
            }

            _caldedorBoundsBox.transform.localPosition = center;
            _caldedorBoundsBox.transform.localScale = boundsScale;

            if (!_boundsStarted)
            {
                _completeWorkzoneBounds = new Bounds(_caldedorBoundsBox.GetComponent<MeshRenderer>().bounds.center, _caldedorBoundsBox.GetComponent<MeshRenderer>().bounds.size);
                _boundsStarted = true;
            }
            else
            {
                _completeWorkzoneBounds.Encapsulate(_caldedorBoundsBox.GetComponent<MeshRenderer>().bounds);
            }
        }

        /// <summary>
        /// Packs each Color32 into a uint and sends the buffer to the scene handler, reusing the
        /// array while the length stays the same.
        /// </summary>
        public void UpdateVisibilityBuffer(ref Color32[] visibilityBufferArray)
        {
            if (visibilityBuffer == null || visibilityBuffer.Length != visibilityBufferArray.Length)
            {
                visibilityBuffer = new uint[visibilityBufferArray.Length];
            }

            CaldedorHelpers.ColourArrayToUintArrayNew(ref visibilityBufferArray, ref visibilityBuffer);

            _sceneHandler.updateVisibilityBuffer(visibilityBuffer);
        }

        /// <summary>
        /// Idempotent: the flag is set before releasing, and the scene handler is released only if
        /// Initialize created it.
        /// </summary>
        public void ReleaseCaldedorPointers()
        {
            if (_caldedorReleased)
            {
                return;
            }
            _caldedorReleased = true;

            if (_isInitialised && _sceneHandler != null)
            {
                _sceneHandler.ReleasePointer();
            }
        }

        /// <summary>
        /// Releases both this object's and the manager's pointers, but only the first time; called
        /// from OnDestroy and OnApplicationQuit.
        /// </summary>
        private void ReleaseCaldedor()
        {
            if (!_caldedorReleased)
            {
                ReleaseCaldedorPointers();
                if (_caldedorManager != null)
                {
                    _caldedorManager.ReleaseCaldedorPointers();
                }
            }
        }

        /// <summary>
        /// Registers the singleton and hooks into navigation, preferences and network presenter
        /// state. The presenter state is applied once before subscribing, so the host flag is
        /// correct from the start.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _graphicsSettingsManager = Solrelia.GraphicsSettings.GraphicsSettingsManager.Instance;
            CaldedorHelpers.SetCaldedorManagers(_caldedorUserManager,_scanVisitorHandler);
            _scanVisitorHandler.SetCaldedorInteractionManager(this);

            _navigationBehaviour = NavigationBehaviourDesktop.Instance;
            _navigationBehaviour.OnTeleportPerformed += PerformTurboMeshNodeVisibilityCheck;

            _caldedorOffset.SetParent(_layoutComponentsTransform);

            // Preferences are read once here, so changing them affects only a newly created
            // instance.
            _useLayoutOffset = PreferenceManager.Instance.CaldedorLayoutOffsetEnabled;
            _loadAllWorkzones = PreferenceManager.Instance.CaldedorLoadAllWorkzonesEnabled;

            _processWorkzoneDelegate = ProcessWorkzoneFunction;

            _caldedorToggleAvailabilityDelegate = CaldedorToggleAvailabilityFunction;

            HostStatusChanged += OnHostStatusChanged;
            NetworkClientMain networkClient = BaseNetworkClientMain.Instance;
            if (networkClient != null)
            {
                OnPresenterStateChanged(networkClient.IsPresenter);
                networkClient.OnPresenterStateChange += OnPresenterStateChanged;
            }
        }

        // Start is called before the first frame update
        private void Start()
        {
            // Creates every global keyword and turns each off, then enables the general-offset and
            // RGB keywords as the defaults.
            _minimapManager = Solrelia.Minimap.MinimapManager.Instance;
            _keywordTurboMesh = GlobalKeyword.Create(CALDEDOR_TURBO_MESH_STRING);
            SetShaderKeywordState(_keywordTurboMesh, false);
            _keywordSimpleDistanceBasedOffset = GlobalKeyword.Create(CALDEDOR_DISTANCE_BASED_OFFSET_STRING);
            SetShaderKeywordState(_keywordSimpleDistanceBasedOffset, false);
            _keywordSimpleIncidenceBasedOffset = GlobalKeyword.Create(CALDEDOR_INCIDENCE_BASED_OFFSET_STRING);
            SetShaderKeywordState(_keywordSimpleIncidenceBasedOffset, false);
            _keywordGeneralOffset = GlobalKeyword.Create(CALDEDOR_GENERAL_OFFSET_STRING);
            SetShaderKeywordState(_keywordGeneralOffset, false);
            SetShaderKeywordState(_keywordGeneralOffset, true);

            _keywordRGB = GlobalKeyword.Create(CALDEDOR_RGB_STRING);
            SetShaderKeywordState(_keywordRGB, false);
            _keywordIntensity = GlobalKeyword.Create(CALDEDOR_INTENSITY_STRING);
            SetShaderKeywordState(_keywordIntensity, false);
            _keywordSurface = GlobalKeyword.Create(CALDEDOR_SURFACE_STRING);
            SetShaderKeywordState(_keywordSurface, false);

            SetShaderKeywordState(_keywordRGB, true);
        }

        // Update is called once per frame
        private void Update()
        {
            // Camera poses are pushed only while a project is open, its workzone is ready, at
            // least one node is visible and Caldedor has not been released.
            if ((_projectOpened && _workzoneReady && _visibleCaldedorNodes.Count > 0) && !_caldedorReleased)
            {
                UpdateCamera(false, false);
            }
        }

        /// <summary>
        /// Restores the URP asset when turbo mesh was on and a previous asset is known, and unhooks
        /// navigation and network events. It also resets the camera field of view to 60, destroys
        /// the panels and the point light, and releases Caldedor if it was initialised.
        /// </summary>
        private void OnDestroy()
        {
            _active = false;

            if (_graphicsSettingsManager != null)
            {
                if (_turboMeshState && _previousURPAssetType != Solrelia.URPAssetManagement.URPAssetTypeEnum.Unknown)
                {
                    _graphicsSettingsManager.ChangeInUseURPAsset(_previousURPAssetType);
                }
            }
            if (_navigationBehaviour != null)
            {
                _navigationBehaviour.OnTeleportPerformed -= PerformTurboMeshNodeVisibilityCheck;
                _navigationBehaviour.OnTurboMeshStateChanged(false);
            }
            if (BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
            }

            if (_camera != null)
            {
                _camera.fieldOfView = 60;
            }

            if (_caldedorPanel != null)
            {
                _caldedorPanel.DestroyPanel();
                _caldedorPanel.SetCaldedorLighting(false);
            }
            Destroy(_caldedorPointLight.gameObject);

            if (_caldedorTagExplorerPanel != null)
            {
                _caldedorTagExplorerPanel.DestroyPanel();
            }

            if (_isInitialised)
            {
                ReleaseCaldedor();
            }
        }

        /// <summary>
        /// Turns off the turbo-mesh keyword and releases Caldedor; the release flag prevents a
        /// second release if OnDestroy follows.
        /// </summary>
        private void OnApplicationQuit()
        {
            _active = false;
            SetShaderKeywordState(_keywordTurboMesh, false);
            ReleaseCaldedor();
        }
    }
}
