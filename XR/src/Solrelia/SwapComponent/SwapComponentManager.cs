/*
 * Swaps layout components for alternative CAD models and resets them. Requests come from local
 * gaze-and-trigger selection or from networked commands that arrive through an action listener.
 * Awake caches the shared managers and sets up the panels, and only when the feature preference is
 * on does it subscribe to events and register with the listener. A swap attaches an
 * OriginalComponentModel to the component, records it in _originalComponents, and loads the
 * alternative through ProductionLayoutManager under a generated or supplied instance id. Networked
 * swap and reset requests that arrive before the layout is ready are queued as actions and run in
 * order by a coroutine. As host, each swap, reset, removal and configuration save is forwarded to
 * the listener, and configuration XML is sent and received in indexed segments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallafen.ProductionLayout;
using Solrelia.Alignment;
using Solrelia.Minimap;
using Solrelia.ModelManipulation;
using Solrelia.SwapMaterial;
using DalvoNia;
using UnityEngine;
using UnityEngine.UI;
using XR;
using XR.General;
using XR.External;
using XR.Utility;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Awake assigns the static Instance, so whichever manager woke last is the one other code
    /// reaches through it.
    /// </summary>
    public class SwapComponentManager : MonoBehaviour, ISwapComponentActionHandler
    {
        /// <summary>
        /// Receives the reassembled networked configuration XML and processes swap configurations
        /// on request.
        /// </summary>
        [SerializeField] private SwapComponentConfigurationManager _swapComponentConfigurationManager = null;
        [SerializeField] private SwapComponentPanel _swapComponentPanel = null;
        [SerializeField] private SwapComponentContentPanel _swapComponentContentPanel = null;
        [SerializeField] private SwapComponentLinkingPanel _swapComponentLinkingPanel = null;
        /// <summary>
        /// Resolves instance ids to ComponentInstance objects and finds instances matching a given
        /// component.
        /// </summary>
        [SerializeField] private ComponentManager _compManager = null;
        /// <summary>
        /// Switched off whenever selection mode is turned on.
        /// </summary>
        [SerializeField] private Toggle _alignmentToggle = null;

        [Header("Outline Properties")]
        [SerializeField] private Color _outlineColour = Color.white;
        /// <summary>
        /// Applied to the hover/selection outline, and also used as the width of every
        /// matching-component outline when that outline is created.
        /// </summary>
        [SerializeField] private float _outlineWidth = 2f;

        [Header("Manager Instance References")]
        [SerializeField] private InteractionMenuLayoutManager _interactionMenuLayoutManager = null;
        [SerializeField] private AlignmentManager _alignmentManager = null;
        [SerializeField] private ProductionLayoutManager _productionLayoutManager = null;

        /// <summary>
        /// Used only for outlines on components that match the selected one while swap-all-matching
        /// is on.
        /// </summary>
        [SerializeField] private Color _matchingComponentsOutlineColour = Color.white;

        /// <summary>
        /// Assigned in Awake.
        /// </summary>
        public static SwapComponentManager Instance { get; private set; } = null;

        /// <summary>
        /// Both flags must be set. _isLoading is cleared once the late join state is processed.
        /// </summary>
        public bool IsLoaded => !_isLoading && _lateJoinStateProcessed;

        /// <summary>
        /// This should be true if:
        /// - swap components feature is off OR
        /// - all alternative models state changes have been processed AND processed late join state (which means all models have loaded)
        /// </summary>
        public bool NetworkedLateJoinProcessed => _swapComponentEnabled ? _delayedSwapCommands.Count == 0 && _lateJoinStateProcessed : true;

        /// <summary>
        /// Cached in Awake. The gaze manager supplies the focused object and the IsOnUI check, and
        /// the gesture manager raises the trigger press that confirms a selection.
        /// </summary>
        private GazeManagerDesktop _gazeManager = null;
        private GestureManagerDesktop _gestureManager = null;

        /// <summary>
        /// Also taken from singletons in Awake. The minimap is re-rendered after most visible swap
        /// changes.
        /// </summary>
        private SwapMaterialManager _swapMaterialManager = null;
        private MinimapManager _minimapManager = null;

        /// <summary>
        /// Last gazed object, kept so the hover logic only re-evaluates when the focus actually
        /// moves.
        /// </summary>
        private GameObject _currentHoveredOverObject = null;
        /// <summary>
        /// Hovered or selected component, always resolved back to the original when an alternative
        /// model is gazed at. It is null when nothing valid is hovered. It is the target of
        /// selection, reset and matching highlights.
        /// </summary>
        private ComponentInstance _currentInstance = null;

        /// <summary>
        /// True while the selection coroutine should keep running. Clearing it ends
        /// MonitorComponentSelection on its next frame.
        /// </summary>
        private bool _monitoringSelection = false;
        /// <summary>
        /// Makes ReplaceOutline refresh the minimap only once per selection-monitoring session.
        /// </summary>
        private bool _minimapCleared = false;
        /// <summary>
        /// Guards against subscribing OnSelectionMade to the trigger event more than once.
        /// </summary>
        private bool _triggerPressBound = false;

        /// <summary>
        /// One entry per component that has ever been swapped, created on first swap. Entries leave
        /// only through OriginalComponentRemoved, so resetting a component keeps its entry.
        /// </summary>
        private Dictionary<ComponentInstance, OriginalComponentModel> _originalComponents = new Dictionary<ComponentInstance, OriginalComponentModel>();
        /// <summary>
        /// Instance id for the next locally generated alternative. It starts at -1 and is
        /// decremented after each new load, giving -1, -2 and so on. A caller-supplied id reseeds
        /// it.
        /// </summary>
        private int _nextSwappedComponentInstance = -1;

        /// <summary>
        /// Networking bridge. Host-side changes are forwarded through it, and it is given this
        /// object as its handler in Awake.
        /// </summary>
        private ISwapComponentActionListener _actionListener = null;

        private bool _isHost = false;
        /// <summary>
        /// Forces the first SetActiveState call to run fully even when the host flag is unchanged.
        /// </summary>
        private bool _initialStateSet = false;

        /// <summary>
        /// For each matching component, holds the object that carries its outline and the outline
        /// itself, so re-highlighting the same object keeps the existing outline.
        /// </summary>
        private Dictionary<ComponentInstance, Tuple<GameObject, OutlineExt>> _matchingOutlinesDictionary = new Dictionary<ComponentInstance, Tuple<GameObject, OutlineExt>>();
        private GameObject _currentOutlinedItem = null;
        private OutlineExt _outline = null;

        /// <summary>
        /// FIFO queue of networked swap and reset actions. While it is non-empty, new requests are
        /// queued too, so they never overtake earlier ones.
        /// </summary>
        private List<Action> _delayedSwapCommands = new List<Action>();
        /// <summary>
        /// True while a ProcessDelayedRequests coroutine is running, so only one drains the queue.
        /// </summary>
        private bool _isProcessingRequests = false;
        private bool _isLoading = true;

        private bool _swapComponentEnabled = false;
        private bool _lateJoinStateProcessed = false;

        /// <summary>
        /// When on, swaps, resets and highlights also apply to every instance the component manager
        /// reports as matching the selected one.
        /// </summary>
        private bool _swapAllMatching = false;

        /// <summary>
        /// Slots for the incoming configuration XML. The array is sized from totalSegments when
        /// segment 0 arrives, and a null slot means that segment has not been received yet.
        /// </summary>
        private string[] _configurationSegments = null;

        /// <summary>
        /// Runs fully on the first call and afterwards only when the host flag actually changes.
        /// Losing host status clears the local selection. Every recorded original then has its
        /// parent constraint switched to match the new state.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            if (_isHost != isActive || _initialStateSet == false)
            {
                // For some reason this doesn't get set on awake for all clients, therefore we grab it here too, just in case
                if (_actionListener == null)
                {
                    _actionListener = ApplicationManager.Instance.SwapComponentActionListener;
                }

                _isHost = isActive;

                if (_isHost == false)
                {
                    // A non-host cannot keep a selection, so the outline, panels and matching
                    // highlights are dropped.
                    ClearCurrentSelection();
                }

                _swapComponentPanel.SetPanelHostDisplayState(_isHost);

                // Set parent constraints on all original components with alternative model swaps
                foreach (KeyValuePair<ComponentInstance, OriginalComponentModel> kvp in _originalComponents)
                {
                    kvp.Value.ChangeActiveParentConstraint(_isHost);
                }

                _initialStateSet = true;
            }
        }

        /// <summary>
        /// Networked swap request, identified by instance id and the alternative's GUID. The swap
        /// runs now only when nothing is already queued, so it cannot jump ahead of earlier queued
        /// commands. Otherwise it is wrapped in an action and queued. Example: if a reset for
        /// instance 5 is waiting, a following load for instance 5 is queued behind it even if the
        /// layout has since finished.
        /// </summary>
        public void LoadAlternativeModel(int instanceID, int alternativeIndex, Guid alternativeGUID, bool alternativeModelActive)
        {
            // Handle late joining users by loading changes right away if it's safe to do so, otherwise load them when the layout is done
            ComponentInstance component = null;
            bool swapAllowedNow = false;
            if (_delayedSwapCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance != null)
                {
                    component = _compManager.GetComponentForInstance(instanceID);
                    // With a layout manager present, the swap runs now only if the layout has
                    // finished loading and the component is found. Otherwise it is queued, and
                    // the queued action looks the component up again.
                    if (component != null && ProductionLayoutManager.Instance.HasLayoutLoaded && ProductionLayoutManager.Instance.IsLoading == false)
                    {
                        swapAllowedNow = true;
                    }
                }
                else
                {
                    component = _compManager.GetComponentForInstance(instanceID);
                    if (component != null)
                    {
                        swapAllowedNow = true;
                    }
                }
            }

            if (swapAllowedNow)
            {
                // Load the alternative model
                CADFile alternativeModel = LibraryManager.Instance.GetCADFileFromGUID(alternativeGUID);
                // The generated alternative id is not needed here, so the out value is discarded.
                int alternativeModelInstanceId = 0;
                SwapComponentForAlternative(component, alternativeModel, false, out alternativeModelInstanceId, alternativeIndex, alternativeModelActive);
            }
            else
            {
                // Add a task to the queue that will be done after the layout has finished loading
                Action swapAction = delegate {
                    // The component is looked up again when the action runs, because it may not
                    // have existed when the request arrived. If it is still missing then, the
                    // request is silently dropped.
                    ComponentInstance latejoin_component = _compManager.GetComponentForInstance(instanceID);
                    if (latejoin_component != null)
                    {
                        // Load the alternative model
                        CADFile latejin_alternativeModel = LibraryManager.Instance.GetCADFileFromGUID(alternativeGUID);
                        int latejoin_alternativeModelInstanceId = 0;
                        SwapComponentForAlternative(latejoin_component, latejin_alternativeModel, _isHost, out latejoin_alternativeModelInstanceId, alternativeIndex, alternativeModelActive);
                    }
                };
                // Appended at the end so queued swaps and resets run in arrival order.
                _delayedSwapCommands.Add(swapAction);

                // If the processing loop is not already running, start it running
                if (_isProcessingRequests == false)
                {
                    // Only one draining coroutine runs at a time, and later requests simply join
                    // its queue.
                    StartCoroutine(ProcessDelayedRequests());
                }
            }
        }

        /// <summary>
        /// Networked reset, with the same run-now-or-queue rule as LoadAlternativeModel. A
        /// component that was never swapped, or is already showing its original, is left unchanged.
        /// </summary>
        public void ResetToOriginal(int instanceID)
        {
            // Handle late joining users by resetting right away if it's safe to do so, otherwise reset them when the layout is done
            ComponentInstance component = null;
            bool resetAllowedNow = false;
            // An existing queue forces this reset to wait, so it stays ordered after pending
            // swaps.
            if (_delayedSwapCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance != null)
                {
                    component = _compManager.GetComponentForInstance(instanceID);
                    if (component != null && ProductionLayoutManager.Instance.HasLayoutLoaded && ProductionLayoutManager.Instance.IsLoading == false)
                    {
                        resetAllowedNow = true;
                    }
                }
                else
                {
                    component = _compManager.GetComponentForInstance(instanceID);
                    if (component != null)
                    {
                        resetAllowedNow = true;
                    }
                }
            }

            if (resetAllowedNow)
            {
                // Reset if it's currently swapped
                if (_originalComponents.ContainsKey(component) && _originalComponents[component].IsCurrentlySwapped)
                {
                    ResetComponent(component);
                    _minimapManager.UpdateMapRender();
                }
            }
            else
            {
                // Add a task to the queue that will be done after the layout has finished loading
                Action resetAction = delegate {
                    // The component is re-resolved when the queued action runs, because the layout
                    // may have loaded since the request arrived.
                    ComponentInstance latejoin_component = _compManager.GetComponentForInstance(instanceID);
                    if (latejoin_component != null)
                    {
                        // Reset if it's currently swapped
                        if (_originalComponents.ContainsKey(latejoin_component) && _originalComponents[latejoin_component].IsCurrentlySwapped)
                        {
                            ResetComponent(latejoin_component);
                            _minimapManager.UpdateMapRender();
                        }
                    }
                };
                _delayedSwapCommands.Add(resetAction);

                // If the processing loop is not already running, start it running
                if (_isProcessingRequests == false)
                {
                    StartCoroutine(ProcessDelayedRequests());
                }
            }
        }

        /// <summary>
        /// Sets both flags, which makes IsLoaded true. NetworkedLateJoinProcessed still also waits
        /// for the delayed queue to empty when the feature is on.
        /// </summary>
        public void ProcessedLateJoinState()
        {
            _isLoading = false;
            _lateJoinStateProcessed = true;
        }

        /// <summary>
        /// Rebuilds the configuration XML from indexed segments. Segment 0 starts a new assembly
        /// and discards any partial one. Other segments are dropped if no assembly exists or their
        /// index is out of range. After each stored segment the slots are concatenated in index
        /// order, and the handler fires only when none is null. Example with 3 segments: receiving
        /// 0 then 2 leaves slot 1 null and nothing fires. Receiving 1 then fires with s0+s1+s2.
        /// </summary>
        public void ReceiveConfigurationXMLStringSegment(int totalSegments, int segmentIndex, string configurationSegment)
        {
            if(segmentIndex < 0)
            {
                return;
            }

            if(segmentIndex == 0)
            {
                if(totalSegments <= 0)
                {
                    return;
                }
                // A segment that arrives before its segment 0 hits the null-array check below and
                // is lost.
                _configurationSegments = new string[totalSegments];
            }
            else if(_configurationSegments == null || segmentIndex >= _configurationSegments.Length)
            {
                return;
            }

            _configurationSegments[segmentIndex] = configurationSegment;

            string combinedConfigurationString = "";
            bool receivedEverySegment = true;
            // The string is rebuilt on every call, so segments may arrive in any order after
            // segment 0.
            for(int i=0; i<_configurationSegments.Length; ++i)
            {
                if(_configurationSegments[i] == null)
                {
                    receivedEverySegment = false;
                }
                else
                {
                    combinedConfigurationString += _configurationSegments[i];
                }
            }

            if(receivedEverySegment)
            {
                OnAllConfigurationXMLStringSegmentsReceived(combinedConfigurationString);
            }
        }

        public void ProcessSwapConfigurations()
        {
            _swapComponentConfigurationManager.ProcessSwapConfigurations();
        }

        /// <summary>
        /// Stores new values and reapplies them to the current hover outline only.
        /// Matching-component outlines keep the width they were created with.
        /// </summary>
        public void ChangeOutlineProperties(Color outlineColour, float outlineWidth)
        {
            _outlineColour = outlineColour;
            _outlineWidth = outlineWidth;
            SetOutlineProperties();
        }

        /// <summary>
        /// Turning selection mode on or off. Repeating the current state returns early, which
        /// prevents a second monitoring coroutine and a duplicate trigger subscription. Turning it
        /// off only clears the flag and unbinds the trigger. The coroutine then ends on its next
        /// loop check and refreshes the minimap.
        /// </summary>
        public void SetSelectionMode(bool isOn)
        {
            if (_monitoringSelection == isOn)
            {
                return;
            }

            _monitoringSelection = isOn;

            if (_monitoringSelection)
            {
                if (_alignmentToggle != null)
                {
                    _alignmentToggle.isOn = false;
                }

                _swapComponentPanel.ClearPanels();
                // Any leftover matching outlines from a previous selection are removed before
                // monitoring restarts.
                if (_swapAllMatching)
                {
                    ClearMatchingComponents();
                }
                StartCoroutine(MonitorComponentSelection());

                if (_triggerPressBound == false)
                {
                    _gestureManager.PointerTriggerPressed += OnSelectionMade;
                    _triggerPressBound = true;
                }
            }
            else
            {
                if (_monitoringSelection == false && _triggerPressBound)
                {
                    _gestureManager.PointerTriggerPressed -= OnSelectionMade;
                    _triggerPressBound = false;
                }
            }
        }

        /// <summary>
        /// Local swap chosen in the panel. The selected component is swapped first. With
        /// swap-all-matching on, each matching instance is then swapped to the same CAD file with
        /// visibility forced on. Each matching swap passes a completion action instead of updating
        /// the main outline.
        /// </summary>
        public void AlternativeModelSwapSelected(ComponentInstance component, CADFile alternativeModel, bool isHost, out int alternativeModelComponentInstanceID, int swappedComponentInstance = 0)
        {
            alternativeModelComponentInstanceID = 0;
            SwapComponentForAlternative(component, alternativeModel, isHost, out alternativeModelComponentInstanceID, swappedComponentInstance);

            if (_swapAllMatching)
            {
                List<ComponentInstance> matchingComponents = _compManager.GetMatchingComponentInstances(component);
                for (int i = 0; i < matchingComponents.Count; i++)
                {
                    // Get a copy of the local loop variable to be used by the anonymous delegate
                    ComponentInstance matchingComponentInstance = matchingComponents[i];
                    SwapComponentForAlternative(matchingComponentInstance, alternativeModel, isHost, out alternativeModelComponentInstanceID, swappedComponentInstance, true, delegate {
                        // The load may finish much later, so the matching outline is added only if
                        // the same component is still selected.
                        if (_currentInstance == component)
                        {
                            HighlightMatchingComponent(matchingComponentInstance);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Acts only when the selected component is currently swapped. The hover outline moves back
        /// onto the original object. With swap-all-matching, every swapped matching instance is
        /// also reset. Those instances are then re-highlighted, so their outlines move from the
        /// alternatives back to the originals.
        /// </summary>
        public void ResetSelectedComponent()
        {
            if (_currentInstance != null && _originalComponents.ContainsKey(_currentInstance) && _originalComponents[_currentInstance].IsCurrentlySwapped)
            {
                ResetComponent(_currentInstance);
                ReplaceOutline(_currentInstance.gameObject);

                if (_swapAllMatching)
                {
                    List<ComponentInstance> matchingComponents = _compManager.GetMatchingComponentInstances(_currentInstance);
                    for (int i = 0; i < matchingComponents.Count; i++)
                    {
                        if (_originalComponents.ContainsKey(matchingComponents[i]) && _originalComponents[matchingComponents[i]].IsCurrentlySwapped)
                        {
                            ResetComponent(matchingComponents[i]);
                        }
                    }

                    HighlightMatchingComponents(matchingComponents);
                }
            }
        }

        /// <summary>
        /// Resets every swapped component, moving the selection outline back to the original if the
        /// selected one was among them. The minimap gets one final refresh if anything changed.
        /// </summary>
        public void ResetAllComponents()
        {
            bool atLeastOneWasReset = false;
            foreach (KeyValuePair<ComponentInstance, OriginalComponentModel> kvp in _originalComponents)
            {
                if (kvp.Value.IsCurrentlySwapped)
                {
                    ResetComponent(kvp.Key);
                    if (kvp.Key == _currentInstance)
                    {
                        ReplaceOutline(_currentInstance.gameObject);
                    }

                    atLeastOneWasReset = true;
                }
            }

            if (atLeastOneWasReset)
            {
                _minimapManager.UpdateMapRender();
            }
        }

        /// <summary>
        /// Removes the bookkeeping entry for the model's component. As host, it tells the listener
        /// to remove the model by the original's instance id. Components that are not recorded are
        /// ignored.
        /// </summary>
        public void OriginalComponentRemoved(OriginalComponentModel originalComponentModel)
        {
            ComponentInstance originalComponent = originalComponentModel.ComponentInstance;
            if (originalComponent != null && _originalComponents.ContainsKey(originalComponent))
            {
                _originalComponents.Remove(originalComponent);
                if (_isHost && _actionListener != null)
                {
                    _actionListener.RemoveModel(originalComponent.InstanceId);
                }
            }
        }

        /// <summary>
        /// Forwarded only for components that have been swapped at least once, since only those
        /// have an OriginalComponentModel.
        /// </summary>
        public void SetComponentsLockedState(ComponentInstance component, LayoutComponent.ComponentType componentState)
        {
            if (_originalComponents.ContainsKey(component))
            {
                _originalComponents[component].SetLockedState(componentState);
            }
        }

        /// <summary>
        /// Same rule as the locked state: components without a recorded original are ignored.
        /// </summary>
        public void SetComponentsGroupedState(ComponentInstance component, int groupIndex)
        {
            if (_originalComponents.ContainsKey(component))
            {
                _originalComponents[component].SetGroupedState(groupIndex);
            }
        }

        /// <summary>
        /// Turning the mode on with a selection outlines its matches immediately. Turning it off,
        /// or turning it on with no selection, removes all matching outlines.
        /// </summary>
        public void SetSelectAll(bool active)
        {
            _swapAllMatching = active;
            if (_swapAllMatching && _currentInstance != null)
            {
                HighlightMatchingComponents(_compManager.GetMatchingComponentInstances(_currentInstance));
            }
            else
            {
                ClearMatchingComponents();
            }
        }

        public void ClearSelection()
        {
            ClearCurrentSelection();
        }

        /// <summary>
        /// Builds a snapshot entry for each currently swapped component, giving the original and
        /// alternative instance ids and CAD file GUIDs as strings. Components that have been reset
        /// are skipped.
        /// </summary>
        public List<SwappedComponentInstance> GetCurrentModelConfiguration()
        {
            List<SwappedComponentInstance> swappedComponentInstances = new List<SwappedComponentInstance>();

            foreach (KeyValuePair<ComponentInstance, OriginalComponentModel> kvp in _originalComponents)
            {
                if (kvp.Value.IsCurrentlySwapped)
                {
                    SwappedComponentInstance swapComponentInstance = new SwappedComponentInstance();

                    swapComponentInstance.OriginalInstanceID = kvp.Key.InstanceId;
                    swapComponentInstance.OriginalCADFileGuid = kvp.Key.CADFile.Id.ToString();

                    AlternativeComponentModel alternativeModelInfo = kvp.Value.CurrentAlternativeComponentModel;
                    swapComponentInstance.AlternativeInstanceID = alternativeModelInfo.ComponentInstanceID;
                    swapComponentInstance.AlternativeCADFileGuid = alternativeModelInfo.AlternativeModelCADFile.Id.ToString();
                    // Set to the same value as AlternativeInstanceID, the instance id the
                    // alternative was loaded under.
                    swapComponentInstance.LoadedAsInstanceID = alternativeModelInfo.ComponentInstanceID;

                    swappedComponentInstances.Add(swapComponentInstance);
                }
            }

            return swappedComponentInstances;
        }

        /// <summary>
        /// Restores both component swaps and material swaps.
        /// </summary>
        public void ResetToOriginalConfiguration()
        {
            ResetAllComponents();
            _swapMaterialManager.ResetAllMaterials();
        }

        /// <summary>
        /// Host-only configuration broadcast; non-hosts and clients without a listener send
        /// nothing. A string longer than 1320 bytes in the default encoding is split into segments.
        /// Each segment is sent with the total count and its index so
        /// ReceiveConfigurationXMLStringSegment can reassemble them. A shorter string goes out as a
        /// single segment 0 of 1.
        /// </summary>
        public void NetworkSwapComponentConfigurationSave(string swapComponentConfigurationXMLString)
        {
            // Only instigate Component Swap Configuration networking process if this is the host
            if (_isHost && _actionListener != null)
            {
                if(System.Text.Encoding.Default.GetByteCount(swapComponentConfigurationXMLString) > 1320)
                {
                    List<string> swapComponentConfigurationXMLStringSegments = swapComponentConfigurationXMLString.ChunksUpto(1320);

                    for (int i = 0; i < swapComponentConfigurationXMLStringSegments.Count; i++) {
                        Debug.LogWarning("Split string length = " + swapComponentConfigurationXMLStringSegments[i].Length + ", Byte size = " + System.Text.Encoding.Default.GetByteCount(swapComponentConfigurationXMLStringSegments[i]));
                        _actionListener.SetConfigurationXMLString(swapComponentConfigurationXMLStringSegments.Count, i, swapComponentConfigurationXMLStringSegments[i]);
                    }
                }
                else
                {
                    _actionListener.SetConfigurationXMLString(1, 0, swapComponentConfigurationXMLString);
                }
            }
        }

        /// <summary>
        /// Per-frame hover tracking while selection mode is on. The hover is re-evaluated only when
        /// the gazed object changes. Scenery and posed models count as nothing hovered. Gazing at
        /// an alternative resolves to its original component, while the outline goes on the object
        /// actually hit. The outline and panel update only when the hovered component changes or
        /// focus is lost.
        /// </summary>
        private IEnumerator MonitorComponentSelection()
        {
            GameObject foundObject = null;
            ComponentInstance currentHoveredComponent = null;
            GameObject componentToOutline = null;
            bool replaceOutline = false;

            // Reset so the first outline change in this session triggers one minimap refresh.
            _minimapCleared = false;

            while (_monitoringSelection)
            {
                foundObject = _gazeManager.FocusedObject;
                // While the same object stays focused, currentHoveredComponent keeps its value
                // from the previous frame.
                if (foundObject != null && foundObject != _currentHoveredOverObject)
                {
                    if (foundObject.GetComponentInParent<SceneryAssembly>())
                    {
                        currentHoveredComponent = null;
                    }
                    else
                    {
                        currentHoveredComponent = foundObject.GetComponentInParent<ComponentInstance>();
                        if (currentHoveredComponent != null && !currentHoveredComponent.CADFile.IsPosedModel)
                        {
                            componentToOutline = currentHoveredComponent.gameObject;
                            if(currentHoveredComponent.AlternativeComponentModel != null)
                            {
                                // Selection always refers to the original component, so reset and
                                // matching lookups work from it.
                                currentHoveredComponent = currentHoveredComponent.AlternativeComponentModel.OriginalComponentModel.ComponentInstance;
                            }
                        }
                        else
                        {
                            currentHoveredComponent = null;
                        }
                    }

                    // The outline and panel are only touched when the hovered component differs
                    // from the current one.
                    if (currentHoveredComponent != _currentInstance)
                    {
                        replaceOutline = true;
                    }
                }
                else if (foundObject == null)
                {
                    foundObject = null;
                    currentHoveredComponent = null;
                    replaceOutline = true;
                }

                _currentHoveredOverObject = foundObject;
                _currentInstance = currentHoveredComponent;

                if (replaceOutline)
                {
                    // With no valid component the outline is removed. Otherwise it goes on the
                    // gazed object, which may be the alternative model.
                    ReplaceOutline(_currentInstance == null ? null : componentToOutline);
                    _swapComponentPanel.SetSelectedComponentInstance(currentHoveredComponent, false);
                    replaceOutline = false;
                }

                yield return null;
            }

            _minimapManager.UpdateMapRender();
        }

        /// <summary>
        /// Core swap. A component's first swap attaches and registers an OriginalComponentModel. If
        /// this alternative is already loaded for it, that copy is just re-enabled. Otherwise a new
        /// load starts under a caller-supplied or generated id. The isHost argument controls the
        /// blocking progress panel and is passed to the model, while the _isHost field decides
        /// whether the listener is told. Completion runs onSwapCompleteAction if one is given, or
        /// updates the selection outline if not.
        /// </summary>
        private void SwapComponentForAlternative(ComponentInstance component, CADFile alternativeModel, bool isHost, out int alternativeModelComponentInstanceID, int swappedComponentInstance = 0, bool alternativeModelVisibility = true, Action<ComponentInstance> onSwapCompleteAction = null)
        {
            alternativeModelComponentInstanceID = 0;
            OriginalComponentModel originalComponentModel = null;

            if (_originalComponents.ContainsKey(component) == false)
            {
                originalComponentModel = component.gameObject.AddComponent<OriginalComponentModel>();
                originalComponentModel.SetOriginalComponentModel(this, component);
                _originalComponents.Add(component, originalComponentModel);
            }
            else
            {
                originalComponentModel = _originalComponents[component];
            }

            int alternativeModelIndex = 0;
            // If this alternative models has already been swapped in and alternative model ID provided, just toggle visibility
            if (originalComponentModel.CheckAlternativeModelAlreadyLoaded(alternativeModel, out alternativeModelIndex, out alternativeModelComponentInstanceID))
            {
                // Toggle off all current alternative models visibility
                originalComponentModel.EnableExistingAlternativeModel(alternativeModelIndex, isHost);
                if (onSwapCompleteAction != null)
                {
                    onSwapCompleteAction(component);
                }
                else
                {
                    ChangeOutlineOnSelectedComponent();
                }
                _minimapManager.UpdateMapRender();
                if (_isHost && _actionListener != null)
                {
                    _actionListener.LoadAlternativeModel(component.InstanceId, alternativeModelComponentInstanceID, alternativeModel.Id.ToString());
                }
            }
            // If the model has not yet been loaded, or an update is required for the alternative model visibility, we need to add the model instance and the AlternativeComponentModel
            else
            {
                // The blocking progress panel stays up until the load callback below hides it.
                if(isHost)
                {
                    _swapComponentContentPanel.SetBlockingProgressPanelState(true);
                }

                // If no ID was provided, run a swap load of the alternative model using the next instance ID in our negative zone and the model visibility provided
                if (swappedComponentInstance != 0)
                {
                    _nextSwappedComponentInstance = swappedComponentInstance;
                }
                else
                {
                    swappedComponentInstance = _nextSwappedComponentInstance;
                }
                alternativeModelComponentInstanceID = swappedComponentInstance;

                // Runs when the layout manager finishes loading, with the root transform of the
                // loaded alternative. It links that root to the original, the CAD file and the
                // component instance registered under the new id. Then it realigns the
                // alternative's contents onto the original.
                Action<Transform> onAlternativeComponentLoaded = delegate (Transform transform) {
                    AlternativeComponentModel loadedAlternativeComponentModel = transform.gameObject.AddComponent<AlternativeComponentModel>();
                    loadedAlternativeComponentModel.SetAlternativeProperties(originalComponentModel, alternativeModel, _compManager.GetComponentForInstance(swappedComponentInstance));

                    originalComponentModel.AlternativeComponentModelLoaded(loadedAlternativeComponentModel, isHost, alternativeModelVisibility);
                    if (onSwapCompleteAction != null)
                    {
                        onSwapCompleteAction(component);
                    }
                    else
                    {
                        ChangeOutlineOnSelectedComponent();
                    }

                    // Children are collected first because reparenting them while walking GetChild
                    // would shift the indices.
                    int alternativeModelChildCount = loadedAlternativeComponentModel.transform.childCount;
                    List<Transform> alternativeModelChildren = new List<Transform>();

                    for (int i = 0; i < alternativeModelChildCount; i++)
                    {
                        alternativeModelChildren.Add(loadedAlternativeComponentModel.transform.GetChild(i));
                    }

                    // Create an empty game object that will spawn in the original component center, place all alternative model contents within it and move it to align with the alternative component center
                    Vector3 originalComponentModelOffset = originalComponentModel.ComponentInstance.MeshNodeVM.transform.localPosition;
                    Vector3 alternativeComponentModelOffset = loadedAlternativeComponentModel.ComponentInstance.MeshNodeVM.transform.localPosition;

                    Vector3 alternativeModelOffsetFromOriginal = originalComponentModelOffset - alternativeComponentModelOffset;

                    GameObject alternativeModelOffsetGameObject = Instantiate(new GameObject("alternativeModelOffset"), loadedAlternativeComponentModel.transform);
                    for (int i = 0; i < alternativeModelChildCount; i++)
                    {
                        alternativeModelChildren[i].SetParent(alternativeModelOffsetGameObject.transform);
                    }
                    alternativeModelOffsetGameObject.transform.localPosition = alternativeModelOffsetFromOriginal;

                    // Hidden loads, such as late-join states restored as inactive, skip the
                    // minimap refresh.
                    if(alternativeModelVisibility)
                    {
                        _minimapManager.UpdateMapRender();
                    }

                    if(isHost)
                    {
                        _swapComponentContentPanel.SetBlockingProgressPanelState(false);
                    }
                };

                // The swap completes asynchronously in the callback above. The listener is told
                // now, with the id the load was given.
                ProductionLayoutManager.Instance.LoadModel(alternativeModel, swappedComponentInstance, true, true, onAlternativeComponentLoaded, new List<Guid>(), null);
                if (_isHost && _actionListener != null)
                {
                    _actionListener.LoadAlternativeModel(component.InstanceId, swappedComponentInstance, alternativeModel.Id.ToString());
                }

                // Decremented after the load is scheduled, so the next generated id differs even
                // while this load is still pending.
                _nextSwappedComponentInstance--;
            }
        }

        /// <summary>
        /// The component must already be in _originalComponents. Callers check this, because the
        /// dictionary lookup throws otherwise. As host, the listener is told using the original's
        /// instance id.
        /// </summary>
        private void ResetComponent(ComponentInstance component)
        {
            _originalComponents[component].ReturnToOriginalModel();
            _minimapManager.UpdateMapRender();
            if (_isHost && _actionListener != null)
            {
                _actionListener.ResetToOriginal(_originalComponents[component].ComponentInstance.InstanceId);
            }
        }

        /// <summary>
        /// Keeps the hover outline on whichever model is visible: the alternative while swapped,
        /// the original otherwise. It does nothing if there is no selection or the selection has
        /// never been swapped.
        /// </summary>
        private void ChangeOutlineOnSelectedComponent()
        {
            if (_currentInstance != null && _originalComponents.ContainsKey(_currentInstance))
            {
                if(_originalComponents[_currentInstance].IsCurrentlySwapped)
                {
                    ReplaceOutline(_originalComponents[_currentInstance].CurrentAlternativeComponentModel.gameObject);
                }
                else
                {
                    ReplaceOutline(_currentInstance.gameObject);
                }
            }
        }

        /// <summary>
        /// Keeps at most one hover/selection outline by destroying the old OutlineExt before adding
        /// a new one. Asking for the currently outlined object returns early. Passing null only
        /// removes the outline. The minimap is refreshed at most once per monitoring session.
        /// </summary>
        private void ReplaceOutline(GameObject newObjectToOutline)
        {
            if(_currentOutlinedItem == newObjectToOutline)
            {
                return;
            }

            if (_outline != null)
            {
                Destroy(_outline);
            }

            if(_monitoringSelection && _minimapCleared == false)
            {
                _minimapManager.UpdateMapRender();
                _minimapCleared = true;
            }

            if (newObjectToOutline != null)
            {
                _outline = newObjectToOutline.AddComponent<OutlineExt>();
                SetOutlineProperties();
            }

            _currentOutlinedItem = newObjectToOutline;
        }

        /// <summary>
        /// Applies the stored colour and width to the current hover outline, if there is one.
        /// </summary>
        private void SetOutlineProperties()
        {
            if (_outline != null)
            {
                _outline.OutlineColor = _outlineColour;
                _outline.OutlineWidth = _outlineWidth;
                _outline.UpdateMaterialProperties();
            }
        }

        /// <summary>
        /// Trigger handler. A press while a component is hovered and the pointer is not over UI
        /// confirms it in the panel and, with swap-all-matching, outlines its matches. A press with
        /// nothing hovered clears the selection. A press over UI with a component hovered does
        /// nothing.
        /// </summary>
        private void OnSelectionMade()
        {
            if (_currentInstance != null)
            {
                // Making sure this hasn't just been pressed with the pointer over a UI element, and not on a component
                if (!_gazeManager.IsOnUI)
                {
                    _swapComponentPanel.SetSelectedComponentInstance(_currentInstance, true);

                    if (_swapAllMatching)
                    {
                        HighlightMatchingComponents(_compManager.GetMatchingComponentInstances(_currentInstance));
                    }
                }
            }
            else
            {
                ClearCurrentSelection();
            }
        }

        /// <summary>
        /// Removes the outline, panels and matching highlights, then tells the panel the selection
        /// is null and unconfirmed.
        /// </summary>
        private void ClearCurrentSelection()
        {
            ReplaceOutline(null);
            _swapComponentPanel.ClearPanels();
            if (_swapAllMatching)
            {
                ClearMatchingComponents();
            }
            _currentInstance = null;
            _swapComponentPanel.SetSelectedComponentInstance(_currentInstance, false);
        }

        /// <summary>
        /// Clears all previous matching outlines first, so only the given list stays highlighted.
        /// </summary>
        private void HighlightMatchingComponents(List<ComponentInstance> matchingComponents)
        {
            ClearMatchingComponents();

            for (int i = 0; i < matchingComponents.Count; i++)
            {
                HighlightMatchingComponent(matchingComponents[i]);
            }
        }

        /// <summary>
        /// Outlines whichever model is visible for the match, the alternative while swapped. An
        /// existing outline is reused when it already sits on that object. When a swap or reset has
        /// changed the visible object, the old outline is destroyed and a new one is added there.
        /// </summary>
        private void HighlightMatchingComponent(ComponentInstance matchingComponent)
        {
            GameObject matchingComponentGameObject = matchingComponent.gameObject;
            if (_originalComponents.ContainsKey(matchingComponent) && _originalComponents[matchingComponent].IsCurrentlySwapped)
            {
                matchingComponentGameObject = _originalComponents[matchingComponent].CurrentAlternativeComponentModel.gameObject;
            }

            bool addNewOutline = true;

            if (_matchingOutlinesDictionary.ContainsKey(matchingComponent) == false)
            {
                // The placeholder entry is filled below, because addNewOutline stays true on this
                // path.
                _matchingOutlinesDictionary.Add(matchingComponent, null);
            }
            else
            {
                if (_matchingOutlinesDictionary[matchingComponent].Item1 != matchingComponentGameObject)
                {
                    Destroy(_matchingOutlinesDictionary[matchingComponent].Item2);
                }
                else
                {
                    addNewOutline = false;
                }
            }

            if (addNewOutline)
            {
                OutlineExt outline = matchingComponentGameObject.AddComponent<OutlineExt>();
                outline.OutlineColor = _matchingComponentsOutlineColour;
                outline.OutlineWidth = _outlineWidth;
                outline.UpdateMaterialProperties();
                _matchingOutlinesDictionary[matchingComponent] = new Tuple<GameObject, OutlineExt>(matchingComponentGameObject, outline);
            }
        }

        private void ClearMatchingComponents()
        {
            foreach (KeyValuePair<ComponentInstance, Tuple<GameObject, OutlineExt>> kvp in _matchingOutlinesDictionary)
            {
                Destroy(kvp.Value.Item2);
            }

            _matchingOutlinesDictionary.Clear();
        }

        /// <summary>
        /// Waits in half-second steps while a layout manager exists, its layout is not ready and
        /// work is queued. It then runs the queued actions oldest first. With no layout manager it
        /// drains immediately. Actions queued while draining also run before the flag is cleared.
        /// </summary>
        private IEnumerator ProcessDelayedRequests()
        {
            _isProcessingRequests = true;
            while (
                ProductionLayoutManager.Instance != null
                && (!ProductionLayoutManager.Instance.HasLayoutLoaded || ProductionLayoutManager.Instance.IsLoading)
                && _delayedSwapCommands.Count != 0)
            {
                yield return new WaitForSeconds(0.5f);
            }

            while (_delayedSwapCommands.Count != 0)
            {
                // Each action runs before it is removed, so the queue is non-empty during
                // execution. Requests arriving from inside an action are therefore queued, not run
                // out of order.
                _delayedSwapCommands[0]();
                _delayedSwapCommands.RemoveAt(0);
            }
            _isProcessingRequests = false;
        }

        /// <summary>
        /// Subscribed to manipulation and alignment state changes. The interaction-blocking panel
        /// is shown only on the host, or when there is no listener at all.
        /// </summary>
        private void SwapComponentInteractionBlocked(bool interactionBlocked)
        {
            if(_actionListener == null || _isHost)
            {
                _swapComponentPanel.SetInteractionModeBlockingPanelState(interactionBlocked);
            }
        }

        /// <summary>
        /// When a layout component finishes loading while swap-all-matching is on with a selection,
        /// it gets a matching outline if it shares the selected component's ModelId.
        /// </summary>
        private void ComponentLoaded(int componentInstanceID)
        {
            if(_currentInstance != null && _swapAllMatching)
            {
                ComponentInstance loadedComponent = _compManager.GetComponentForInstance(componentInstanceID);
                if(loadedComponent.ModelId == _currentInstance.ModelId)
                {
                    HighlightMatchingComponent(loadedComponent);
                }
            }
        }

        /// <summary>
        /// An empty reassembled string is only logged, and nothing is processed.
        /// </summary>
        private void OnAllConfigurationXMLStringSegmentsReceived(string configurationXMLString)
        {
            if (string.IsNullOrEmpty(configurationXMLString) == false)
            {
                _swapComponentConfigurationManager.ProcessNetworkedConfigurationXML(configurationXMLString);
            }
            else
            {
                Debug.Log("No Configuration XML string received");
            }
        }

        /// <summary>
        /// Instance is set first and the panels are initialised whether or not the feature is
        /// enabled. Cached CAD files, the listener registration and the event subscriptions are set
        /// up only when the swap component preference is on.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            _gazeManager = BaseGazeManager.Instance;
            _gestureManager = BaseGestureManager.Instance;

            _swapMaterialManager = SwapMaterialManager.Instance;
            _minimapManager = MinimapManager.Instance;

            _swapComponentEnabled = PreferenceManager.Instance.EnableSwapComponent;

            _swapComponentPanel.Initialise(this, _swapComponentEnabled);
            _swapComponentContentPanel.SetSwapComponentManager(this);

            if (_swapComponentEnabled)
            {
                _swapComponentPanel.EstablishActionGroupLinking(_interactionMenuLayoutManager.LayoutActiveActionToggleGroupKey);

                CADFile[] cachedFiles = Managers.Get<FileCacheManager>().RequestModels();
                _swapComponentLinkingPanel.SetCADFiles(cachedFiles);
                _swapComponentContentPanel.SetCADFiles(cachedFiles);

                _actionListener = ApplicationManager.Instance.SwapComponentActionListener;

                if (_actionListener != null)
                {
                    _actionListener.SetActionHandler(this);
                }
                ManipulationManager.Instance.OnManipulationStateChange += SwapComponentInteractionBlocked;
                _alignmentManager.AlignmentActiveStateChanged += SwapComponentInteractionBlocked;
                _productionLayoutManager.ComponentLoaded += ComponentLoaded;
            }
        }

        /// <summary>
        /// Unregisters this object as the listener's handler, so networked calls stop reaching a
        /// destroyed manager.
        /// </summary>
        private void OnDestroy()
        {
            _swapComponentPanel.DestroyPanel();
            if (_swapComponentPanel != null && _swapComponentPanel.gameObject != null)
            {
                Destroy(_swapComponentPanel.gameObject);
            }

            if (_actionListener != null)
            {
                _actionListener.SetActionHandler(null);
            }
        }
    }
}
