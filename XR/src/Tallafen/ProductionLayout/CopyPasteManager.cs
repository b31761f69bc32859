/*
 * Lets the user copy a pointed-at CAD component, or its whole group, and paste clones at a
 * location driven by the gaze. SetCopyPasteState subscribes the input handlers and starts two
 * per-frame coroutines: MonitorCopySelection shows the group outline under the gaze, and
 * PastePlacementEvaluator moves an indicator to where a paste would land. The pointer trigger
 * calls Copy, which stores each component's offset from the collective bounds centre. The grip
 * starts Paste, which loads the copies one at a time and places them around _centralPasteLocation.
 * The _pasting flag blocks further copies and pastes until each loaded copy has reported back
 * through UpdatePasteRecords.
 */
using System.Collections;
using XR.External;
using XR.General;
using UnityEngine;
using System.Collections.Generic;


namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Manages the interaction for copying and pasting discrete model
    /// tools
    /// </summary>
    public class CopyPasteManager : MonoBehaviour
    {
        #region Public Fields   

        /// <summary>
        /// Set in Start only when no instance exists yet, so the first CopyPasteManager to start
        /// keeps the slot.
        /// </summary>
        public static CopyPasteManager Instance { get; private set; }

        /// <summary>
        /// Shown while copied data is held and no paste is running; scaled to the copied bounds and
        /// moved each frame by PastePlacementEvaluator.
        /// </summary>
        [SerializeField] private GameObject _pastePlacementIndicator;
        /// <summary>
        /// Collective bounds of the last copy. After Copy its extents are divided by WorldScale, so
        /// later reads of extents or size are in unscaled units.
        /// </summary>
        private Bounds _copiedBounds;
        /// <summary>
        /// True when the last copy came from a group, so Paste puts the clones into one new group.
        /// </summary>
        private bool _copiedComponentsGrouped;
        /// <summary>
        /// Everything Paste needs to recreate one copied component. The position is an offset from
        /// the copied bounds centre, stored in unscaled units.
        /// </summary>
        private struct CopiedComponentStruct
        {
            public CADFile cadFile;
            public Vector3 position;
            public Quaternion rotation;
            public ComponentInstance componentInstance;
            public bool posedModel;
            /// <summary>
            /// Only read when posedModel is true; the pose stored as text is parsed into this
            /// index, which falls back to 0.
            /// </summary>
            public int poseIndex;
        }

        /// <summary>
        /// Set whether the copy and paste tools operation should take place
        /// </summary>
        /// <param name="isActive">is the layout mode active</param>
        public void SetCopyPasteState(bool isActive)
        {
            // Both coroutine loops test this flag, so setting it to false ends them on their next
            // frame.
            _isActive = isActive;

            if (_isActive)
            {
                // Input handlers are attached only while the mode is active, so presses outside
                // copy/paste mode do nothing here.
                _gestureManager.PointerTriggerPressed += PointerTriggerHandler;
                _gestureManager.GripFollowButtonDown += GripPressedHandler;
                StartCoroutine(MonitorCopySelection());
                StartCoroutine(PastePlacementEvaluator());
            }
            else
            {
                _gestureManager.PointerTriggerPressed -= PointerTriggerHandler;
                _gestureManager.GripFollowButtonDown -= GripPressedHandler;
                // MonitorCopySelection stops without hiding the outline, so the group of the last
                // focused object is hidden here instead.
                if (_focusedObject != null)
                {
                    GroupedComponent groupedComponent = _focusedObject.GetComponentInParent<GroupedComponent>();
                    if (groupedComponent != null)
                    {
                        GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, false);
                    }
                }
            }
        }

        /// <summary>
        /// Update the scale of the copy paste visual indicator based
        /// on the most recent bounds scale
        /// </summary>
        public void UpdateBoundsScale()
        {
            // Converts the unscaled bounds size to world size; e.g. a size of (2,1,2) with
            // WorldScale 0.5 gives an indicator scale of (1,0.5,1).
            _pastePlacementIndicator.transform.localScale = _copiedBounds.size * BaseComponentManager.Instance.WorldScale;
        }


        // Update each frame depending no which state we are in
        private IEnumerator MonitorCopySelection()
        {
            // Focus starts cleared so the first focused object counts as a change.
            GameObject reportingGameObject = null;
            _focusedObject = null;

            while (_isActive)
            {
                // What is being reticle interacted
                reportingGameObject = _gazeManager.FocusedObject;

                // The gazed group is made visible again on every frame, not only when the focus
                // changes.
                if (reportingGameObject != null)
                {
                    GroupedComponent groupedComponent = reportingGameObject.GetComponentInParent<GroupedComponent>();
                    if (groupedComponent != null)
                    {
                        GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, true);
                    }
                }

                // Runs only when the gaze moves to a different object (or to nothing); decides
                // whether the old group outline must be hidden.
                if (reportingGameObject != _focusedObject)
                {
                    if (_focusedObject != null)
                    {
                        GroupedComponent groupedComponent = _focusedObject.GetComponentInParent<GroupedComponent>();
                        GroupedComponent reportingGroupedComponent = null;
                        if (reportingGameObject != null)
                        {
                            reportingGroupedComponent = reportingGameObject.GetComponentInParent<GroupedComponent>();
                        }

                        // No hiding is needed when both objects belong to the same
                        // GroupedComponent.
                        if (groupedComponent != null && groupedComponent != reportingGroupedComponent)
                        {
                            // Hides the old group if the new object has no group or belongs to a
                            // group with a different index, so moving within one group keeps its
                            // outline on.
                            if ((reportingGroupedComponent != null && groupedComponent.GroupedIndex != reportingGroupedComponent.GroupedIndex) || reportingGroupedComponent == null)
                            {
                                GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, false);
                            }
                        }
                    }
                    // Records the new focus so the next frame compares against it.
                    _focusedObject = reportingGameObject;
                }
                // Waits one frame, so the check runs once per rendered frame.
                yield return null;
            }
        }


        private void PointerTriggerHandler()
        {
            // Exit if aiming at UI or while a paste is still loading its models
            if (_gazeManager.IsOnUI || _pasting)
            {
                return;
            }

            GameObject hitObject = _gazeManager.FocusedObject;

            // Copies only objects on the CADModel layer that have no SceneryAssembly above them;
            // the Unity object comparison with false is true when none is found.
            if (hitObject != null && hitObject.GetComponentInParent<SceneryAssembly>() == false && hitObject.layer == _cadModelLayer)
            {
                ComponentInstance componentInstance = hitObject.GetComponentInParent<ComponentInstance>();
                if (componentInstance != null)
                {
                    Copy(componentInstance);
                }
            }
            
        }

        private void GripPressedHandler()
        {
            // Ignores the grip while a paste is still loading, so two pastes cannot share the
            // counters.
            if (_pasting == false)
            {
                StartCoroutine(Paste());
            }
        }

        /// <summary>
        /// Keeps _centralPasteLocation current every frame; Paste reads it later, when each loaded
        /// copy is placed.
        /// </summary>
        private IEnumerator PastePlacementEvaluator()
        {
            while (_isActive)
            {
                // Turn on the indicator we if have copied some components and aren't pasting
                if (_pasting == false && _copiedComponents.Count != 0)
                {
                    // Reached only after a copy has been made and while no paste is loading.
                    _pastePlacementIndicator.SetActive(true);

                    // On a hologram surface the paste is centred at the gaze hit; otherwise it
                    // floats in front of the viewer.
                    if (_gazeManager.IsOnHologram && !_gazeManager.IsOnUI)
                    {
                        // The hit point is raised by the scaled half-height less 0.001, so the
                        // bottom of the copy sits just below the surface; e.g. extents.y 0.5 at
                        // WorldScale 1 gives a rise of 0.499.
                        _centralPasteLocation = _gazeManager.Position;
                        _centralPasteLocation.y += (_copiedBounds.extents.y - 0.001f) * BaseComponentManager.Instance.WorldScale;
                    }
                    else
                    {
                        // Places the centre 2 units plus the bounds radius along the gaze; e.g.
                        // extents (1,0.5,1) have magnitude 1.5, so the centre is 3.5 units from
                        // the origin.
                        _centralPasteLocation = _gazeManager.Origin + 2 * _gazeManager.GazeDirection + _copiedBounds.extents.magnitude * _gazeManager.GazeDirection;

                        //Adjust the height to not go underground
                        if (_centralPasteLocation.y < _copiedBounds.extents.y)
                        {
                            // Clamps the centre so the bottom of the bounds stays at or above
                            // height zero.
                            _centralPasteLocation.y = _copiedBounds.extents.y;
                        }
                    }

                    // The indicator follows the computed centre, so it shows exactly where Paste
                    // will place the copies.
                    _pastePlacementIndicator.transform.position = _centralPasteLocation;
                }
                else
                {
                    _pastePlacementIndicator.SetActive(false);
                }

                // Yields one frame, so the placement is recomputed every frame while the mode is
                // active.
                yield return null;
            }

            // hide the indicator cause we don't need it anymore
            _pastePlacementIndicator.SetActive(false);
        }

        /// <summary>
        /// Create a copy of the given component
        /// </summary>
        /// <param name="componentToCopy">
        /// The component to be created on subsequent pasting.
        /// </param>
        private void Copy(ComponentInstance componentToCopy)
        {
            // Each copy replaces the previous one completely.
            _copiedComponentsGrouped = false;
            _copiedComponents.Clear();
            List<ComponentInstance> componentsToCopy = new List<ComponentInstance>();

            // Grouped component handling
            GroupedComponent groupedComponent = componentToCopy.GetComponent<GroupedComponent>();
            // A grouped component copies every member of its group, not just the pointed-at part.
            if(groupedComponent)
            {
                _copiedComponentsGrouped = true;

                // Get all the components that have this group index, to be used in the pasting calculations
                List<GroupedComponent> groupedComponents = GroupingManager.Instance.GetGroupedCollection(groupedComponent.GroupedIndex);
                for (int i = 0; i < groupedComponents.Count; i++)
                {
                    // For a member shown as an alternative model, the original model's instance is
                    // copied in its place.
                    if(groupedComponents[i].ComponentInstance.AlternativeComponentModel != null)
                    {
                        componentsToCopy.Add(groupedComponents[i].ComponentInstance.AlternativeComponentModel.OriginalComponentModel.ComponentInstance);
                    }
                    else
                    {
                        componentsToCopy.Add(groupedComponents[i].ComponentInstance);
                    }
                }
            }
            else
            {
                // For single component logic only
                if(componentToCopy.AlternativeComponentModel != null)
                {
                    // Same rule for a single component: copy the original model rather than the
                    // alternative being shown.
                    componentToCopy = componentToCopy.AlternativeComponentModel.OriginalComponentModel.ComponentInstance;
                }
                componentsToCopy.Add(componentToCopy);
            }

            // The bounds are taken over all components, including any that the loop below skips.
            _copiedBounds = GroupingManager.Instance.CalculateCollectiveBounds(componentsToCopy);

            // store this components essential information as the copied information
            for (int i = 0; i < componentsToCopy.Count; i++)
            {
                // The cast is null for non-poseable layout data, which sends the component down
                // the plain CAD file branch.
                LayoutComponentPoseable poseable = BaseComponentManager.Instance.GetLayoutDataById(componentsToCopy[i].InstanceId) as LayoutComponentPoseable;

                CopiedComponentStruct ccs = new CopiedComponentStruct();

                if (poseable != null)
                {
                    // Skip poseable models that aren't of the default poseable type
                    if (poseable.PoseableType != 0)
                    {
                        // Skipped components are not added, so _copiedComponents can hold fewer
                        // entries than componentsToCopy.
                        continue;
                    }

                    ccs.cadFile = PoseableModelManager.Instance.GetPoseableModelByName(poseable.Name);
                    ccs.posedModel = true;

                    // Stays 0 if the pose text does not parse as an integer, since TryParse then
                    // writes 0.
                    int pi = 0;
                    int.TryParse(poseable.Pose, out pi);
                    ccs.poseIndex = pi;
                }
                else
                {
                    ccs.cadFile = componentsToCopy[i].CADFile;
                    ccs.posedModel = false;
                }

                // Offset from the bounds centre divided by WorldScale; e.g. a component at
                // (4,0,2), centre (3,0,2) and WorldScale 2 stores (0.5,0,0).
                ccs.position = (componentsToCopy[i].transform.position - _copiedBounds.center) / BaseComponentManager.Instance.WorldScale;
                ccs.rotation = componentsToCopy[i].transform.rotation;
                ccs.componentInstance = componentsToCopy[i];
                _copiedComponents.Add(ccs);
            }
            

            // Uses the world size of the bounds, before the extents are rescaled on the next line.
            _pastePlacementIndicator.transform.localScale = _copiedBounds.size;
            // Stores the extents in unscaled units; PastePlacementEvaluator and UpdateBoundsScale
            // multiply them back by the current WorldScale.
            _copiedBounds.extents /= BaseComponentManager.Instance.WorldScale;
        }

        /// <summary>
        /// Loads the copied components in order, each one waiting for the previous load callback;
        /// the callback places and poses the copy and, for a grouped copy, joins it to a new group.
        /// </summary>
        private IEnumerator Paste()
        {
            // Exit if we haven't copied anything
            if (_copiedComponents.Count == 0)
            {
                yield break;
            }

            // Shared by every load callback, so the first grouped clone allocates a new group
            // index and the others reuse it.
            int groupingIndex = -1;

            // Returns before _pasting is set, so when no LayoutBehaviour exists the state is left
            // unchanged.
            if (_layoutBehaviour == null)
            {
                _layoutBehaviour = LayoutBehaviour.Instance;
                if (_layoutBehaviour == null)
                {
                    yield break;
                }
            }
            // Counters are reset per paste; UpdatePasteRecords clears _pasting once each entry has
            // been loaded.
            _pasting = true;
            _toPasteCount = _copiedComponents.Count;
            _pastedCount = 0;

            for (int i = 0; i < _copiedComponents.Count; i++)
            {
                // The callback can run after the loop has moved on, so it captures this
                // per-iteration copy instead of the shared loop variable.
                int currentIndex = i;
                // Mark that we are processing this inner model and half the rest of the copy phase
                _processingModel = true;

                _layoutBehaviour.LoadCopiedComponent(_copiedComponents[currentIndex].cadFile, null, false,
                    (trans) =>
                    {
                        //"Copy" the copied bounds
                        Vector3 _desiredPosition = _centralPasteLocation + _copiedComponents[currentIndex].position * BaseComponentManager.Instance.WorldScale;
                        // Positions are rebuilt at the current WorldScale; with centre P and
                        // WorldScale 2, the stored (0.5,0,0) lands at P+(1,0,0).
                        Quaternion _desiredRotation = _copiedComponents[currentIndex].rotation;
                        bool wasGrouped = _copiedComponentsGrouped;

                        // The transform is set before UpdateTransform and
                        // UpdateStartingPositionAndRotation, so both record the pasted pose rather
                        // than the loaded one.
                        trans.position = _desiredPosition;
                        trans.rotation = _desiredRotation;
                        ComponentInstance _componentInstance = trans.GetComponent<ComponentInstance>();
                        _componentInstance.UpdateTransform();
                        _componentInstance.UpdateStartingPositionAndRotation();

                        // Poseable copies are loaded from their base model, so the stored pose is
                        // applied after loading.
                        if (_copiedComponents[currentIndex].posedModel)
                        {
                            PoseController poseController = trans.GetComponentInChildren<PoseController>();
                            if (poseController != null)
                            {
                                poseController.ChangePose(_copiedComponents[currentIndex].poseIndex);
                            }
                        }

                        // Grouped copies are put into one fresh group instead of rejoining the
                        // source group.
                        if (wasGrouped)
                        {
                            if (groupingIndex == -1)
                            {
                                groupingIndex = GroupingManager.Instance.GetNextGroupIndex();
                            }
                            // Registers the clone with the group using its own bounds.
                            _groupingManager.SetupGroupedComponent(groupingIndex, trans.gameObject, trans.GetComponent<ComponentInstance>().Bounds);

                            if (_actionListener != null)
                            {
                                Color color = _groupingManager.GetMaterial(groupingIndex).color;
                                _actionListener.GroupComponent(trans.GetComponent<ComponentInstance>().InstanceId, groupingIndex, new Vector3(color.r, color.g, color.b));
                            }
                        }
                        // Counts this copy and releases the wait loop below.
                        UpdatePasteRecords();
                    }
                );
                
                // Waits frame by frame until this model's callback has run, so models load one at
                // a time.
                while (_processingModel)
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Called once per loaded copy from the Paste callback; it unblocks the next load and ends
        /// the paste after the last one.
        /// </summary>
        private void UpdatePasteRecords()
        {
            _pastedCount++;
            _processingModel = false;
            // For example, with three copied entries _pasting is cleared on the third call.
            if (_toPasteCount == _pastedCount)
            {
                _pasting = false;
            }
        }
        #endregion Public Fields

        #region Private Fields
        /// <summary>
        /// Filled only by Copy and cleared at the start of each copy, so it holds only the latest
        /// selection.
        /// </summary>
        private List<CopiedComponentStruct> _copiedComponents = new List<CopiedComponentStruct>();
        /// <summary>
        /// Both counters are -1 until the first paste resets them.
        /// </summary>
        private int _toPasteCount = -1;
        private int _pastedCount = -1;

        private bool _isActive;
        /// <summary>
        /// True from the start of a paste until every copy has loaded; copying and new pastes are
        /// ignored meanwhile.
        /// </summary>
        private bool _pasting;

        /// <summary>
        /// The location that the generated pasted content should be placed.
        /// </summary>
        private Vector3 _centralPasteLocation;
        /// <summary>
        /// Set before each load and cleared by UpdatePasteRecords; Paste polls it to run the loads
        /// one after another.
        /// </summary>
        private bool _processingModel;
        private GazeManagerDesktop _gazeManager;
        private GestureManagerDesktop _gestureManager;
        private LayoutBehaviour _layoutBehaviour;
        private GroupingManager _groupingManager;
        private ILayoutActionListener _actionListener;
        /// <summary>
        /// Last object MonitorCopySelection saw under the gaze; SetCopyPasteState uses it to hide
        /// that group's outline.
        /// </summary>
        private GameObject _focusedObject;
        /// <summary>
        /// Only objects on this layer can be copied.
        /// </summary>
        private int _cadModelLayer;
        #endregion Private Fields

        #region Private Methods
        /// <summary>
        /// Caches the shared managers once; Paste looks LayoutBehaviour up again if it was missing
        /// here.
        /// </summary>
        private void Start()
        {
            if (Instance == null)
            {
                Instance = this;
            }

            _gazeManager = BaseGazeManager.Instance;
            _gestureManager = BaseGestureManager.Instance;
            _layoutBehaviour = LayoutBehaviour.Instance;
            _groupingManager = GroupingManager.Instance;
            _cadModelLayer = LayerMask.NameToLayer("CADModel");

            // An action listener that is already set is kept; otherwise the one from
            // ApplicationManager is used to report grouping.
            if (_actionListener == null)
            {
                _actionListener = ApplicationManager.Instance.LayoutActionListener;
            }
        }
        #endregion Private Methods
    }
}
