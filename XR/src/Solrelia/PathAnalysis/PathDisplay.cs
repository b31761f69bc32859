/*
 * Renders one recorded Path in the scene as a world-space line through its nodes, a set of pooled
 * node indicators, and a ghost object that is moved along the path by time. The ghost is a
 * duplicate of the linked component, an avatar prefab, or a platform controller model. DisplayPath
 * binds a path and the PathDisplayManager that supplies the pooled indicators, and
 * ClearCurrentPath hands everything back to that manager. UpdateAvatarPosition interpolates the
 * avatar container between the nodes around a time. AttachParentConstraint and
 * DetachParentConstraint let the real component or controller model follow that container.
 * Materials are cloned per display, so recolouring one path changes only that display's materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using XR.General;
using XR.Utility;

namespace Solrelia.PathAnalysis
{
    public class PathDisplay : MonoBehaviour
    {
        [SerializeField] private LineRenderer _lineRenderer;
        /// <summary>
        /// The transform that UpdateAvatarPosition moves. Ghost visuals are parented under it, and
        /// parent constraints use it as their source.
        /// </summary>
        [SerializeField] private GameObject _avatarContainer;
        /// <summary>
        /// Shown only for Component paths that ended up with no ghost object.
        /// </summary>
        [SerializeField] private GameObject _avatarComponentFallback;
        [SerializeField] private UserPathGhostVisuals _avatarModelPrefab;

        [Header("Original Materials")]
        [SerializeField] private Material _originalNodeMat;
        [SerializeField] private Material _originalLineMat;
        [SerializeField] private Material _originalUserMat;

        /// <summary>
        /// Set only by AttachParentConstraint for hand paths; DetachParentConstraint destroys it.
        /// </summary>
        private GameObject _controllerModel;

        /// <summary>
        /// Indicators borrowed from the manager's pool. UpdateVisuals fills them in node order, so
        /// entry i marks node i.
        /// </summary>
        private List<PathNodeIndicator> _nodeIndicators = new List<PathNodeIndicator>();

        private GameObject _ghostVisuals;
        /// <summary>
        /// Assigned only for User paths, where it refers to the same object as _ghostVisuals.
        /// </summary>
        private UserPathGhostVisuals _userGhostVisuals;

        private PathDisplayManager _displayManager;

        private Path _pathToDisplay;
        /// <summary>
        /// Other displays whose tracked-object colour follows this display's colour in
        /// SetPathVisualsColor.
        /// </summary>
        private List<PathDisplay> _additionalDisplaysToManage;

        /// <summary>
        /// Combined with whether a path is bound to decide whether the whole object is active.
        /// </summary>
        private bool _visibleState = true;
        /// <summary>
        /// Only stored and exposed here; SetPathVisualsVisibility can change visibility without
        /// updating it.
        /// </summary>
        private bool _pathVisualsVisible = true;

        private bool _hasInitialised = false;

        /// <summary>
        /// Per-display material copies, so colour changes do not touch the shared source materials.
        /// </summary>
        private Material _nodeMatInstance;
        private Material _lineMatInstance;
        private Material _ghostObjectMatInstance;

        private const string EMISSION_COLOR_STRING = "_EmissionColor";
        /// <summary>
        /// Scales each colour channel to a third for the emission colour of component ghosts.
        /// </summary>
        private const float EMISSION_FACTOR = 0.33333333f;

        public bool PathVisualsVisible
        {
            get => _pathVisualsVisible;

            set => _pathVisualsVisible = value;
        }

        /// <summary>
        /// True for Component and hand paths. It reads the bound path, so a path must have been set
        /// by DisplayPath.
        /// </summary>
        public bool NeedsParentConstraintInPostRecordingVideo
        {
            get
            {
                switch (_pathToDisplay.TrackedObjectType)
                {
                    case TrackedObjectType.Component: 
                    case TrackedObjectType.LeftHand: 
                    case TrackedObjectType.RightHand:
                        return true;
                }    
                
                return false;
            }
        }

        /// <summary>
        /// True for the user head and both hands, meaning the parts tracked from the user's own
        /// body.
        /// </summary>
        public bool TrackedObjectIsAvatarRelated
        {
            get
            {
                switch (_pathToDisplay.TrackedObjectType)
                {
                    case TrackedObjectType.User: 
                    case TrackedObjectType.LeftHand: 
                    case TrackedObjectType.RightHand:
                        return true;
                }    
                
                return false;
            }
        }

        public Path PathToDisplay => _pathToDisplay;

        public UserPathGhostVisuals UserGhostVisuals => _userGhostVisuals;

        /// <summary>
        /// Guarded by _hasInitialised, so the line settings and material clones happen once per
        /// object, even though DisplayPath runs each time the display is reused.
        /// </summary>
        private void Initialise()
        {
            if (!_hasInitialised)
            {
                _lineRenderer.useWorldSpace = true;
                _lineRenderer.startWidth = 0.05f;
                _lineRenderer.endWidth = 0.05f;

                // Cloned before UpdateVisuals runs, which hands _nodeMatInstance to every
                // indicator.
                _nodeMatInstance = new Material(_originalNodeMat);
                _lineMatInstance = new Material(_originalLineMat);

                _lineRenderer.material = _lineMatInstance;
                _hasInitialised = true;
            }
        }
        
        /// <summary>
        /// The order matters. Initialise must create the material copies before UpdateVisuals uses
        /// them. The path receives a back-reference to this display, and the object is placed at
        /// the start node before the ghost and line are built.
        /// </summary>
        public void DisplayPath(Path pathToDisplay, PathDisplayManager manager)
        {
            Initialise();

            _displayManager = manager;
            
            _pathToDisplay = pathToDisplay;
            _pathToDisplay.CurrentPathDisplay = this;

            //Setup positioning of the entire object
            transform.position = pathToDisplay.StartNode.Position; // We don't use local positions for this, so global position of starting node works the same
            
            // The ghost is built according to the tracked type; any other type gets no ghost and
            // only logs a warning.
            switch (pathToDisplay.TrackedObjectType)
            {
                case TrackedObjectType.Component:
                    CreateComponentGhostVisuals();
                    break;
                
                case TrackedObjectType.User: 
                    CreateUserGhostVisuals();
                    break;
                
                case TrackedObjectType.RightHand: 
                case TrackedObjectType.LeftHand:
                    CreateUserControllerGhostVisuals(pathToDisplay.TrackedObjectType);
                    break;
                
                default:
                    Debug.LogWarning("TrackedObjectType " + pathToDisplay.TrackedObjectType +
                                     " not handled in DisplayPath swicth statement");
                    break;
            }

            // This builds the line and indicators, puts the ghost at time 0 (the start of the
            // path), and then forces both the object and the path visuals visible.
            UpdateVisuals();
            UpdateAvatarPosition(0.0d);
            SetVisibility(true);
            SetPathVisualsVisibility(true);
        }

        public void ManageAdditionalDisplays(List<PathDisplay> additionalDisplaysToManage)
        {
            _additionalDisplaysToManage = additionalDisplaysToManage;
        }

        /// <summary>
        /// The path is cleared first, so UpdateVisuals deactivates the object through
        /// UpdateVisibility and then returns before rebuilding anything.
        /// </summary>
        public void ClearCurrentPath()
        {
            _pathToDisplay = null;
            _additionalDisplaysToManage = null;
            
            if (_ghostVisuals != null)
                Destroy(_ghostVisuals);

            UpdateVisuals();
            // The display and its indicators go back to the manager's pools; the local list is
            // emptied only after it has been handed over.
            _displayManager.ReturnPathDisplayToPool(this);
            _displayManager.ReturnNodeIndicatorsToPool(_nodeIndicators);
            _nodeIndicators.Clear();
            _lineRenderer.positionCount = 0;
        }

        /// <summary>
        /// Only User and Component paths get a line and node indicators; hand paths skip straight
        /// to the ghost and fallback handling.
        /// </summary>
        private void UpdateVisuals()
        {
            UpdateVisibility();
            
            if (_pathToDisplay == null)
                return;
            
            switch (_pathToDisplay.TrackedObjectType)
            {
                case TrackedObjectType.User:
                case TrackedObjectType.Component:
                    _lineRenderer.positionCount = _pathToDisplay.Nodes.Count;

                    int currentIndex = 0;
                    foreach (PathNode pn in _pathToDisplay.Nodes)
                    {
                        // Existing indicators are reused by index, and a new one is requested from
                        // the manager only when the list has no usable entry at this index.
                        if (currentIndex >= _nodeIndicators.Count || _nodeIndicators[currentIndex] == null)
                        {
                            _nodeIndicators.Add(_displayManager.GetAvailablePathNodeIndicator());
                        }

                        var indicator = _nodeIndicators[currentIndex];
                        // Parenting with world position kept leaves the indicator where it is, so
                        // it still sits at the node's world position.
                        indicator.transform.SetParent(transform, true);
                        indicator.gameObject.SetActive(true);
                        indicator.SetLinkedPathNode(pn, _pathToDisplay);
                        indicator.SetMaterial(_nodeMatInstance);

                        // Line point i is the world position of node i, which matches the line
                        // renderer's world-space setting.
                        _lineRenderer.SetPosition(currentIndex, pn.Position);

                        currentIndex++;
                    }

                    break;
            }

            // The fallback is hidden by default and shown only for a Component path whose ghost
            // could not be created.
            _avatarComponentFallback.SetActive(false);
            if (_ghostVisuals != null)
            {
                _ghostVisuals.gameObject.SetActive(true);
            }
            else
            {
                if (_pathToDisplay.TrackedObjectType == TrackedObjectType.Component)
                {
                    _avatarComponentFallback.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Interpolates between the node just before the time and the first node after it. For
        /// example, with the previous node at 2.0 s and the next at 3.0 s (TimeSincePrevious 1.0),
        /// a time of 2.25 gives lerpT 0.25, a quarter of the way between them. Vector3.Lerp and
        /// Quaternion.Lerp clamp t to 0–1.
        /// </summary>
        public void UpdateAvatarPosition(double progressTime)
        {
            //Basically we need to do some lerping here, 
            PathNode timeForwardNode = _pathToDisplay.GetFirstNodeAfterTime(progressTime);

            //Interpolated values
            var previousNode = timeForwardNode.Previous;
            Vector3 pos;
            Quaternion rot;

            if (previousNode != null)
            {
                //Get the nodes to the current time
                float lerpT = (float) ((progressTime - previousNode.TimeSinceStart) /
                                       timeForwardNode.TimeSincePrevious);

                //Lerp between the 2 entire objects
                pos = Vector3.Lerp(previousNode.Position, timeForwardNode.Position,
                    lerpT);
                rot = Quaternion.Lerp(previousNode.Rotation, timeForwardNode.Rotation,
                    lerpT);
            }
            else
            {
                // With no previous node, the ghost snaps to the node's exact pose.
                pos = timeForwardNode.Position;
                rot = timeForwardNode.Rotation;
            }

            _avatarContainer.transform.position = pos;
            _avatarContainer.transform.rotation = rot;
        }

        /// <summary>
        /// The flag is combined with path presence, so setting true does not show a display that
        /// has no path.
        /// </summary>
        public void SetVisibility(bool visible)
        {
            _visibleState = visible;
            UpdateVisibility();
        }

        /// <summary>
        /// For hand paths, this fetches the controller model for the manager's platform and adds a
        /// constraint to it. For components, it reuses an existing ParentConstraint on the linked
        /// instance, or adds one and records the current local pose as its rest values. A source is
        /// added only when the constraint has none, so repeated calls on the same constraint do not
        /// stack sources.
        /// </summary>
        public void AttachParentConstraint()
        {
            ParentConstraint targetConstraint;
            if (_pathToDisplay.TrackedObjectType == TrackedObjectType.LeftHand ||
                _pathToDisplay.TrackedObjectType == TrackedObjectType.RightHand)
            {
                bool isRightHand = _pathToDisplay.TrackedObjectType == TrackedObjectType.RightHand;
                _controllerModel = DeviceManager.Instance.GetDevicePlatformController(_displayManager.DevicePlatform, isRightHand);
                
                targetConstraint = _controllerModel.AddComponent<ParentConstraint>();
            }
            else
            {
                //First see if we already added one
                targetConstraint = _pathToDisplay.LinkedComponentInstance.gameObject.GetComponent<ParentConstraint>();
                if (targetConstraint == null)
                {
                    targetConstraint = _pathToDisplay.LinkedComponentInstance.gameObject.AddComponent<ParentConstraint>();
                    // DetachParentConstraint restores these rest values before it removes the
                    // constraint.
                    targetConstraint.translationAtRest = _pathToDisplay.LinkedComponentInstance.gameObject.transform.localPosition;
                    targetConstraint.rotationAtRest = _pathToDisplay.LinkedComponentInstance.gameObject.transform.localEulerAngles;
                }
            }

            if (targetConstraint.sourceCount == 0)
            {
                // A single source with full weight makes the target follow the avatar container
                // exactly.
                var constraintSource = new ConstraintSource();
                constraintSource.sourceTransform = _avatarContainer.transform;
                constraintSource.weight = 1.0f;
                targetConstraint.AddSource(constraintSource);
                targetConstraint.constraintActive = true;
            }
        }

        /// <summary>
        /// For components, this puts back the local pose saved when the constraint was added and
        /// then removes the constraint. For hands, it destroys the controller model fetched in
        /// AttachParentConstraint.
        /// </summary>
        public void DetachParentConstraint()
        {
            if (_pathToDisplay.TrackedObjectType == TrackedObjectType.Component)
            {
                var targetConstraint = _pathToDisplay.LinkedComponentInstance.gameObject.GetComponent<ParentConstraint>();
                if (targetConstraint != null)
                {
                    _pathToDisplay.LinkedComponentInstance.gameObject.transform.localPosition = targetConstraint.translationAtRest;
                    _pathToDisplay.LinkedComponentInstance.gameObject.transform.localEulerAngles = targetConstraint.rotationAtRest;
                    Destroy(targetConstraint);
                }
            } else if (_pathToDisplay.TrackedObjectType == TrackedObjectType.LeftHand ||
                       _pathToDisplay.TrackedObjectType == TrackedObjectType.RightHand)
            {
                if (_controllerModel != null)
                {
                    Destroy(_controllerModel);
                }
                
            }
        }

        /// <summary>
        /// The object is active only when a path is bound and the visibility flag is on.
        /// </summary>
        private void UpdateVisibility()
        {
            gameObject.SetActive(_pathToDisplay != null && _visibleState);
        }

        private void CreateComponentGhostVisuals()
        {
            //Create a Ghost version of the Component
            var instance = _pathToDisplay.LinkedComponentInstance;

            // The copy is made even when no instance is found, so later colour changes still have
            // a material to update.
            _ghostObjectMatInstance = new Material(BaseGlobalMaterialsManager.Instance.GhostCloneMat);
            if (instance != null)
            {
                SetUpGhostVisuals(ObjectDuplicator.DuplicateObject(instance.gameObject, false, _ghostObjectMatInstance));
            }
            else
            {
                // No ghost is created here, so UpdateVisuals will show _avatarComponentFallback
                // instead.
                Debug.LogWarning("Failed to find Component Instance for path " + _pathToDisplay.ObjectName +
                                 ", no ghost visuals created");
            }
        }

        /// <summary>
        /// The prefab is instantiated, parented to the avatar container, and then every renderer in
        /// it is given one material copy.
        /// </summary>
        private void CreateUserGhostVisuals()
        {
            var avatarVisualsBody = Instantiate(_avatarModelPrefab);
            _userGhostVisuals = avatarVisualsBody;
            SetUpGhostVisuals(avatarVisualsBody.gameObject);
            
            EstablishMaterialInstanceForUserElement();
        }
        
        private void CreateUserControllerGhostVisuals(TrackedObjectType trackedType)
        {
            bool isRightHand = trackedType == TrackedObjectType.RightHand;
            
            //Do a different thing for controllers, swap their materials to our Transparent Mat
            var controller =
                DeviceManager.Instance.GetDevicePlatformController(_displayManager.DevicePlatform, isRightHand);
            LayerMask mask = LayerMask.GetMask("CADModel", "Default"); // Skip all normal environment visuals
            // After SetUpGhostVisuals, EstablishMaterialInstanceForUserElement assigns its own
            // material copy to every renderer under the controller.
            controller.SwapMaterials(BaseGlobalMaterialsManager.Instance.GhostCloneMat, mask);
           
            SetUpGhostVisuals(controller);
            
            EstablishMaterialInstanceForUserElement();
        }

        /// <summary>
        /// It needs _ghostVisuals to be set first. Every renderer shares one copy of the material,
        /// so one colour change recolours the whole ghost.
        /// </summary>
        private void EstablishMaterialInstanceForUserElement()
        {
            _ghostObjectMatInstance = new Material(_originalUserMat);
            foreach (var rend in _ghostVisuals.GetComponentsInChildren<Renderer>())
            {
                rend.material = _ghostObjectMatInstance;
            }
        }

        private void SetUpGhostVisuals(GameObject ghostObject)
        {
            _ghostVisuals = ghostObject;

            // Local position and rotation are then reset so the ghost sits exactly on the
            // container that UpdateAvatarPosition moves.
            _ghostVisuals.transform.parent = _avatarContainer.transform;
            _ghostVisuals.transform.localPosition = Vector3.zero;
            _ghostVisuals.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Passing false for updateClassVariable shows or hides the line and indicators without
        /// changing the stored PathVisualsVisible value.
        /// </summary>
        public void SetPathVisualsVisibility(bool visible, bool updateClassVariable = true)
        {
            if (updateClassVariable) 
                _pathVisualsVisible = visible;

            foreach (var nodeIndicator in _nodeIndicators)
            {
                nodeIndicator.gameObject.SetActive(visible);
            }
            
            _lineRenderer.enabled = visible;
        }

        public void SetPathGhostVisibility(bool visible)
        {
            // User paths go through _userGhostVisuals; other types use _ghostVisuals only when one
            // was created.
            switch (_pathToDisplay.TrackedObjectType)
            {
                case TrackedObjectType.User:
                    _userGhostVisuals.gameObject.SetActive(visible);
                    break;
                
                default:
                    if (_ghostVisuals != null)
                        _ghostVisuals.SetActive(visible);
                    break;
            }
        }
        
        /// <summary>
        /// The node material is assigned to each indicator again after its colour changes. Managed
        /// displays receive only the tracked-object colour, not line or node colours.
        /// </summary>
        public void SetPathVisualsColor(Color color)
        {
            UpdateMaterialColor(color, _nodeMatInstance);
            foreach (var nodeIndicator in _nodeIndicators)
            {
                nodeIndicator.SetMaterial(_nodeMatInstance);
            }
            UpdateMaterialColor(color, _lineMatInstance);

            SetTrackedObjectVisualColor(color);
            if (_additionalDisplaysToManage != null)
            {
                foreach (var display in _additionalDisplaysToManage)
                {
                    display.SetTrackedObjectVisualColor(color);
                }
            }
            
        }

        /// <summary>
        /// Component ghosts are tinted through emission; user and hand ghosts through the main
        /// colour. Other types are left unchanged.
        /// </summary>
        private void SetTrackedObjectVisualColor(Color color)
        {
            switch (_pathToDisplay.TrackedObjectType)
            {
                case TrackedObjectType.Component:
                    UpdateEmissionColor(color, _ghostObjectMatInstance);
                    break;
                
                
                case TrackedObjectType.User:
                case TrackedObjectType.RightHand: 
                case TrackedObjectType.LeftHand:
                    UpdateMaterialColor(color, _ghostObjectMatInstance);
                    break;
            }
        }

        private void UpdateMaterialColor(Color newColor, Material material)
        {
            // The material keeps its own alpha. For example, a material with alpha 0.4 given
            // colour (1,0,0,1) becomes (1,0,0,0.4).
            newColor.a = material.color.a;
            material.color = newColor;
        }

        private void UpdateEmissionColor(Color newColor, Material material)
        {
            // For example, colour (0.9,0.6,0.3) becomes an emission colour of (0.3,0.2,0.1,1).
            material.SetColor(EMISSION_COLOR_STRING, new Color(newColor.r * EMISSION_FACTOR, newColor.g * EMISSION_FACTOR, newColor.b * EMISSION_FACTOR, 1.0f));
        }
    }
}
