/*
 * Drives a manipulation box around selected CAD components: it watches gaze and pointer input to
 * pick a component, highlights candidates with bounding boxes, and hands the chosen set to
 * ManipulationHandler to encapsulate. In component mode a MonitorSelection coroutine runs once per
 * frame while monitoring is on. It subscribes pointer trigger and arrow pad handlers that either
 * commit a selection or walk up a scenery hierarchy; in root mode the layout's root model is boxed
 * directly. When the local user is presenter, encapsulate and clear actions are forwarded to the
 * action listener. On receivers, networked requests that arrive before layout, material swap or
 * component swap late-join work finishes are queued and replayed by ProcessRequests.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using Tallafen.ProductionLayout;
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using Tallafen.Guides;
using Solrelia.SwapComponent;
using Solrelia.SwapMaterial;

namespace Solrelia.ModelManipulation { 
	/// <summary>
	/// Singleton MonoBehaviour: each Awake overwrites Instance, so the last copy to wake is the one
	/// other code reaches.
	/// </summary>
	public class ManipulationManager : MonoBehaviour, IManipulationActionHandler
	{
		#region Serialized Variables

		[SerializeField] private ManipulationHandler _manipulationHandler;
		[SerializeField] private SectionBoxUpdater _sectionBoxUpdater;
		/// <summary>
		/// Passed to DisableManipulationBox when a reset ends the box, and used as the handler's
		/// parent again when the presenter role is lost.
		/// </summary>
		[SerializeField] private Transform _defaultParentTransform;

		[Header("Bounding Box Materials")]
		[SerializeField] private Material _boxHierarchyMaterial;
		[SerializeField] private Material _boxLockedMaterial;
		[SerializeField] private Material _boxMoveMaterial;

		#endregion

		#region Private Variables

		/// <summary>
		/// Instances grabbed before each upward step of SelectHierarchy; popping returns the
		/// selection to the level below.
		/// </summary>
		private readonly Stack<ComponentInstance> _sceneryStack = new Stack<ComponentInstance>();
		/// <summary>
		/// For each hierarchy level entered by SelectHierarchy, the child instances whose boxes it
		/// turned on, so leaving that level can hide exactly those.
		/// </summary>
		private readonly Dictionary<ComponentInstance, ComponentInstance[]> _assemblyNodes = new Dictionary<ComponentInstance, ComponentInstance[]>();
		/// <summary>
		/// Instances toggled by SelectMulti; MonitorSelection leaves their boxes showing when focus
		/// moves away.
		/// </summary>
		private readonly HashSet<ComponentInstance> _selectedInstances = new HashSet<ComponentInstance>();

		private GazeManagerDesktop _gazeManager;
		private GestureManagerDesktop _gestureManager;
		private ComponentManager _compManager;
		
		private GameObject _selectedObject;
		private IManipulatable[] _selectedManipulatables;
		private GameObject _focusedObject;
		/// <summary>
		/// Set by ToggleManipulationVisibility; while false, networked sectioning plane moves are
		/// queued instead of applied.
		/// </summary>
		private bool _active;
		/// <summary>
		/// Loop condition of MonitorSelection; clearing it stops the coroutine after its current
		/// frame.
		/// </summary>
		private bool _isMonitoring;
		private bool _manipulationOn;
		private NetworkClientMain _networkClientMain;
		/// <summary>
		/// Recomputed each time monitoring starts; lets gaze pick an inner part of a nested
		/// ComponentInstance chain instead of the nearest whole instance.
		/// </summary>
		private bool _canSplitComponents;
		private ComponentInstance _grabbedInstance;
		private GameObject _grabbedRoot;
		private SceneryAssembly _topObject;
		private LayoutComponent _layoutData;
		private bool _hasEvents;
		/// <summary>
		/// Guards undo, redo and layout unload subscriptions so each handler is added at most once
		/// and removed only if added.
		/// </summary>
		private bool _hasActionSubscriptions;
		private bool _isMultiSelect;
		/// <summary>
		/// True while MonitorSelection has an arrow pad handler subscribed; removal picks the
		/// handler from _isMultiSelect, so that flag must match the one used when adding.
		/// </summary>
		private bool _isSceneryAssy;
		private bool _isPresenter;
		
		private IManipulationActionListener _manipulationActionListener;
		private bool _isActive;
		/// <summary>
		/// True while MonitorSelection runs, so ToggleManipulation never starts a second loop.
		/// </summary>
		private bool _monitoring;
		/// <summary>
		/// True while ProcessRequests runs; callers check it before starting another.
		/// </summary>
		private bool _isProcessingRequests;
		/// <summary>
		/// Set by NetworkedClearManipulationBox so a running ProcessRequests leaves its loops; the
		/// next NetworkedEncapsulateModels lifts it.
		/// </summary>
		private bool _clearRequests;

		/// <summary>
		/// Key is a grouped index when the value is true, otherwise an instance id.
		/// NetworkedEncapsulateModels empties it before each Add, so it holds one pending request
		/// at most and a newer request replaces an older one.
		/// </summary>
		private Dictionary<int, bool> _delayedEncapsulateRequest = new Dictionary<int, bool>();
		/// <summary>
		/// Plane index to its latest position; a repeated move for the same plane overwrites the
		/// earlier one.
		/// </summary>
		private Dictionary<int, Vector3> _delayedSectioningRequests = new Dictionary<int, Vector3>();

		/// <summary>
		/// Box transform received while an encapsulate request waits; handed to the next networked
		/// BeginEncapsulateModel and then set to null so it is applied once.
		/// </summary>
		private Vector3[] _networkedManipulationBoxVectors;
		/// <summary>
		/// Starts as ComponentManipulation, the enum's first member, until a mode change or
		/// EncapsulateDesignReview sets it.
		/// </summary>
		private ManipulationBoxMode _currentManipulationBoxMode;
		/// <summary>
		/// Mirrors whether a box is up; UndoManagerReset refreshes sectioning only while it is
		/// true.
		/// </summary>
		private bool _isManipulationBoxActive;
		

		#endregion
		
		#region Public Properties

		public static ManipulationManager Instance { get; private set; }

		public SectionBoxUpdater SectionBoxUpdater
		{
			get => _sectionBoxUpdater;
		}
		
		public ManipulationHandler ManipulationHandler
		{
			get => _manipulationHandler;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Raised by the ManipulationOn setter on every assignment, including ones that do not
		/// change the value.
		/// </summary>
		public Action<bool> OnManipulationStateChange;
		public bool ManipulationOn
		{
			get { return _manipulationOn; }
			set {
				_manipulationOn = value;
				OnManipulationStateChange?.Invoke(_manipulationOn);
			}
		}
		
		/// <summary>
		/// Toggles the status that allows for the toggling of manipulation additions
		/// </summary>
		/// <param name="isActive">state of option</param>
		public void SetActiveState(bool isActive)
		{
			_isActive = isActive;
			
			if (_isActive)
			{
				// The listener is held only while active; every forward to it checks for null, so
				// an inactive manager sends nothing.
				_manipulationActionListener = ApplicationManager.Instance.ManipulationActionListener;
			}
			else
			{
				_manipulationActionListener = null;
			}
			
			// Runs in both cases, ending any current box; after activation it can already send
			// ClearManipulationBox through the new listener when presenter.
			ManipulationManagerReset();
		}

		/// <summary>
		/// Called by Network Client to clear Manipulation Box items
		/// </summary>
		public void NetworkedClearManipulationBox()
		{
			// The reset ends the box first; raising _clearRequests and emptying the queues makes a
			// running ProcessRequests exit at its next check, and dropping the buffered vectors
			// keeps them off any later box.
			ManipulationManagerReset();
			_clearRequests = true;
			_delayedEncapsulateRequest.Clear();
            _delayedSectioningRequests.Clear();
			_networkedManipulationBoxVectors = null;
		}

		/// <summary>
		/// Called by Network Client to update Manipulation Box
		/// </summary>
		/// <param name="index">Either the GroupedIndex or the InstanceId of the model to add as encapsulate target</param>
		/// <param name="grouped">Determines if the GroupedIndex or InstanceId should be used from index</param>
		public void NetworkedEncapsulateModels(int index, bool grouped)
		{
			#region Resetting Check
			// A new request supersedes anything queued, so both queues are emptied and a previous
			// clear stops blocking replay.
			if (_delayedEncapsulateRequest.Count != 0)
            {
				_delayedEncapsulateRequest.Clear();
            }

			if (_delayedSectioningRequests.Count != 0)
			{
				_delayedSectioningRequests.Clear();
			}
			_clearRequests = false;
			#endregion

			// Three paths: a grouped index, an instance id when a LayoutBehaviour exists, or
			// otherwise a box around the whole model shown as a client representation.
			if (grouped)
			{
				// Deferred while the layout has unprocessed requests or either swap manager's
				// late-join work is unfinished; a missing LayoutBehaviour or SwapComponentManager
				// does not block here.
				if ((LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.UnprocessedRequests) || !SwapMaterialManager.Instance.NetworkedLateJoinProcessed
					|| (SwapComponentManager.Instance != null && !SwapComponentManager.Instance.NetworkedLateJoinProcessed))
				{
					_delayedEncapsulateRequest.Add(index, true);
					if (!_isProcessingRequests)
						StartCoroutine(ProcessRequests());
				}
				else
				{
					IManipulatable[] manipulatables = null;
					List<GroupedComponent> gC = GroupingManager.Instance.GetGroupedCollection(index);
					// A null collection means the group is not known yet, so the request is queued
					// and retried by ProcessRequests.
					if (gC != null)
					{
						manipulatables = new IManipulatable[gC.Count];
						for (int i = 0; i < gC.Count; i++)
						{
							manipulatables[i] = gC[i].GetComponent<ComponentInstance>();
						}

						// Any box transform buffered while the request waited is applied with this
						// box, then discarded.
						BeginEncapsulateModel(true, manipulatables, false, true, _networkedManipulationBoxVectors);
						_networkedManipulationBoxVectors = null;
					}
					else
					{
						_delayedEncapsulateRequest.Add(index, true);
						if (!_isProcessingRequests)
							StartCoroutine(ProcessRequests());
					}
				}
			}
			else if (LayoutBehaviour.Instance != null)
			{
				ComponentInstance cI = ComponentManager.Instance.GetComponentForInstance(index);
				// Unlike the grouped path, a missing SwapComponentManager defers this request;
				// ProcessRequests later handles it without checking the swap managers.
				if (cI != null && SwapMaterialManager.Instance.NetworkedLateJoinProcessed
					&& (SwapComponentManager.Instance != null && SwapComponentManager.Instance.NetworkedLateJoinProcessed))
				{
					BeginEncapsulateModel(true, new IManipulatable[] { cI }, false, true, _networkedManipulationBoxVectors);
					_networkedManipulationBoxVectors = null;
				}
				else
				{
					_delayedEncapsulateRequest.Add(index, false);
					if (!_isProcessingRequests)
						StartCoroutine(ProcessRequests());
				}
			}
			else
			{
				// Without a layout the index is not looked up here. The request is stored with
				// grouped false, and ProcessRequests sends an index of -1, as forwarded by
				// ToggleManipulationVisibility, to its whole-model branch.
				if (MultiUserManager.Instance.IsLoading || !SwapMaterialManager.Instance.NetworkedLateJoinProcessed)
				{
					Debug.LogError("Late Manip Box Request - Stored");
					_delayedEncapsulateRequest.Add(index, false);
					if (!_isProcessingRequests)
						StartCoroutine(ProcessRequests());					
				}
				else
				{
					ToggleManipulationVisibility(true, true);
					Debug.LogError("Late Manip Box Request - Processed");
				}
			}
		}

		/// <summary>
		/// Positions planes that make up the sectioning box, this position is based off the AACube of the manipulation box.
		/// </summary>
		/// <param name="planeIndex">index of the plane to update</param>
		/// <param name="position">the new position of the reference plane</param>
		public void NetworkedPositionSectioningPlane(int planeIndex, Vector3 position)
		{
			// Plane moves wait while any encapsulate is pending, a replay is running, no box is
			// visible, or the handler is still encapsulating, so planes are placed against the
			// final box.
			if (_delayedEncapsulateRequest.Count != 0 || _isProcessingRequests || !_active || _manipulationHandler.ProcessingEncapsulate)
			{
				if (_delayedSectioningRequests.ContainsKey(planeIndex))
				{
					_delayedSectioningRequests[planeIndex] = position;
				}
				else
					_delayedSectioningRequests.Add(planeIndex, position);

				if (!_isProcessingRequests)
					StartCoroutine(ProcessRequests());
			}
			else
			{
				_manipulationHandler.NetworkedSectioningPlaneMovement(planeIndex, position);
			}
		}
		
		/// <summary>
		/// Updates the position, rotation, scale of Manipulation box
		/// </summary>
		/// <param name="transformVectors">Vectors that define the transform</param>
		public void NetworkedManipulationBoxTransform(Vector3[] transformVectors)
		{
			// Vectors are buffered only while an encapsulate request waits; otherwise they are not
			// kept and only sectioning is refreshed.
			if (_delayedEncapsulateRequest.Count != 0)
			{
				if (_networkedManipulationBoxVectors == null || _networkedManipulationBoxVectors.Length < transformVectors.Length)
				{
					// The buffer is sized by the first array that arrives, and grows when a longer
					// one follows; a shorter one leaves the values past its end as they were.
					_networkedManipulationBoxVectors = new Vector3[transformVectors.Length];
				}

				for (int i = 0; i < transformVectors.Length; i++)
				{
					_networkedManipulationBoxVectors[i] = transformVectors[i];
				}
			}
			// Sectioning is refreshed on every call, whether or not the vectors were buffered.
			_sectionBoxUpdater.UpdateSectioning();
		}
		/// <summary>
		/// Public path to turn manipulation box on or off
		/// </summary>
		/// <param name="isActive"></param>
		public void ToggleManipulationVisibility(bool isActive, bool clientRepresentation = false)
		{
			if (isActive)
			{
				ManipulationOn = true;
				if (clientRepresentation)
				{
					// Client path: no manipulatables, no drop to floor, client representation on,
					// and nothing forwarded, since it mirrors a remote presenter's box.
					BeginEncapsulateModel(true, null, false, true);
				}
				else
				{
					// Local path with drop to floor; a presenter forwards -1 with grouped false,
					// which receivers treat as a request for the whole model.
					BeginEncapsulateModel(true, null, true);
					if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
						_manipulationActionListener.EncapsulateModels(-1, false);
				}
			}
			else
			{
				EndEncapsulateModel();
				_selectedObject = null;
				if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
					_manipulationActionListener.ClearManipulationBox();
			}
			// Set last, so BeginEncapsulateModel and EndEncapsulateModel still see the previous
			// value.
			_active = isActive;
		}
		
		public void ToggleManipulation(bool isActive)
		{
			// Clearing the flag ends a running MonitorSelection at its next frame; its exit path
			// hides highlights and removes its handlers.
			_isMonitoring = isActive;
			if (!_isMonitoring)
			{
				ManipulationOn = false;
			}

			if (!_isMonitoring)
			{
				EndEncapsulateModel(_defaultParentTransform);
				RemoveActionSubscriptions();
				
				if (_hasEvents)
				{
					_gestureManager.PointerTriggerPressed -= PointerTriggerPressedHandler;
					_hasEvents = false;
				}
				
				// MonitorSelection may have turned on grouping visibility for the last gazed
				// object's group; it is turned off here.
				if (_focusedObject != null)
				{
					GroupedComponent group = _focusedObject.GetComponentInParent<GroupedComponent>();
					if (group != null)
					{
						GroupingManager.Instance.SetGroupingVisibility(group.GroupedIndex, false);
					}
				}

				_selectedObject = null;
				if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
					_manipulationActionListener.ClearManipulationBox();
			}
			else
			{
				// With no ProductionLayoutManager, _canSplitComponents keeps its previous value.
				if (ProductionLayoutManager.Instance != null)
				{
					_canSplitComponents = ProductionLayoutManager.Instance.IsAuthoring &&
					                      !XR.External.PreferenceManager.Instance.IsTrue("PreventComponentSplit");
				}
				if (_compManager == null)
				{
					_compManager = ComponentManager.Instance;
				}

				// Removing before attaching re-subscribes for the current mode, because which undo
				// events are used depends on the mode.
				RemoveActionSubscriptions();
				AttachActionSubscriptions();
				// Component mode starts the monitoring loop only if one is not already running;
				// root mode boxes the root at once instead.
				if (_currentManipulationBoxMode == ManipulationBoxMode.ComponentManipulation)
				{
					if (!_monitoring)
					{
                        StartCoroutine(MonitorSelection());
					}
				}
				else
				{
					EncapsulateDesignReview();
				}
            }
		}

		/// <summary>
		/// Triggers manipulation events/data on specified manipulatable
		/// </summary>
		/// <param name="manipulatable"></param>
		/// <param name="constrainable"></param>
		/// <param name="failureReasonMessage"></param>
		/// <param name="dropToFloorAvailable"></param>
		public void ManipulateSpecifiedModel(IManipulatable manipulatable, IConstrainable constrainable, out Tuple<string, string> failureReasonMessage, bool dropToFloorAvailable = false)
		{
			// Fetched lazily because TryEncapsulateModel reads layout data through it.
			if (_compManager == null)
			{
				_compManager = ComponentManager.Instance;
			}
			// A manipulatable that is already boxed returns with no failure message and changes
			// nothing.
			if (_selectedManipulatables != null)
			{
				foreach (IManipulatable refManipulatable in _selectedManipulatables)
				{
					if (refManipulatable == manipulatable)
					{
						failureReasonMessage = null;
						return;
					}
				}
			}
			if (TryEncapsulateModel(manipulatable, out failureReasonMessage, constrainable, dropToFloorAvailable))
			{
				// Subscribes undo and redo resets, sectioning refresh and layout unload directly,
				// guarded by the same flag as AttachActionSubscriptions.
				if (!_hasActionSubscriptions)
				{
					if (UndoManager.Instance != null)
					{
						UndoManager.Instance.AdditionalUndoHandlingActions += UndoManagerReset;
						UndoManager.Instance.AdditionalRedoHandlingActions += UndoManagerReset;
						UndoManager.Instance.OnCompleteHandlingActions += _sectionBoxUpdater.UpdateSectioning;
					}
					if (ProductionLayoutManager.Instance != null)
					{
						ProductionLayoutManager.Instance.LayoutUnloadAction += ManipulationManagerEnd;
					}

					_hasActionSubscriptions = true;
				}
            }
		}

		/// <summary>
		/// Resets Manipulation manager and should be utilized when transitioning between modes - and when active object becomes available
		/// </summary>
		public void ForceManipulationReset()
		{
			ManipulationManagerReset();
		}
		#endregion

		#region Monitoring Coroutine

		/// <summary>
		/// Encapsulates target model to root for design review
		/// </summary>
		public void EncapsulateDesignReview()
		{
			// Entering root mode and clearing _isMonitoring stops any MonitorSelection loop after
			// its current frame.
			_currentManipulationBoxMode = ManipulationBoxMode.RootManipulation;
			_isMonitoring = false;
			Transform rootTrans = ProductionLayoutManager.Instance.RootModel;
			// The root's SceneryAssembly ancestor is the parent given to a ComponentInstance
			// created on demand, which then gets instance id 0.
			Transform assemblyTrans = rootTrans.GetComponentInParent<SceneryAssembly>().transform;
            Transform grabbedObject = null;
			
			grabbedObject = rootTrans;
			_grabbedInstance = grabbedObject.GetComponent<ComponentInstance>();
			// Unity object comparison: false when the component is missing or destroyed.
			if (!_grabbedInstance)
			{
				_grabbedInstance = ComponentInstance.EnsureComponentInstance(grabbedObject.gameObject, assemblyTrans);
				_grabbedInstance.AssignInstanceId(0);
            }
			
			IManipulatable[] manipulatables = new IManipulatable[]{_grabbedInstance};
			BeginEncapsulateModel(true, manipulatables, false);
			_selectedObject = _grabbedInstance.gameObject;
			_selectedManipulatables = manipulatables;
			
			// Presenters forward the root instance's id with grouped false.
			if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
				_manipulationActionListener.EncapsulateModels(_grabbedInstance.InstanceId, false);
			
			// The pointer trigger handler is dropped so gaze clicks cannot replace the root box.
			if (_hasEvents)
			{
				_gestureManager.PointerTriggerPressed -= PointerTriggerPressedHandler;
				_hasEvents = false;
			}
		}

		/// <summary>
		/// Disables the manipulation Box if its target is equal to the specified manipulatable
		/// </summary>
		/// <param name="manipulatable"></param>
		public void IfManipulatingDisableManipulation(IManipulatable manipulatable)
		{
			// The box ends only when the handler reports this manipulatable as its active target.
			if (_manipulationHandler.DetermineActiveObject(manipulatable))
			{
				EndEncapsulateModel(_defaultParentTransform);
				if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
					_manipulationActionListener.ClearManipulationBox();
			}
        }

		/// <summary>
		/// Changes the current manipulation box mode to a different state
		/// </summary>
		/// <param name="manipulationMode"></param>
		/// <param name="activateManipulationLogic"></param>
		public void ChangeManipulationBoxMode(ManipulationBoxMode manipulationMode, bool activateManipulationLogic = true)
		{
			//Reset to ensure all changes are removed
			ManipulationManagerReset();
			// First switch handles leaving the old mode: component mode stops monitoring, root
			// mode needs nothing more.
			switch (_currentManipulationBoxMode)
			{
				case ManipulationBoxMode.ComponentManipulation:
					_isMonitoring = false;
					break;
				case ManipulationBoxMode.RootManipulation:
					break;
			}
			// Must run before the mode changes, because RemoveActionSubscriptions picks which undo
			// events to detach from the current mode.
			RemoveActionSubscriptions();

			_currentManipulationBoxMode = manipulationMode;
			switch (_currentManipulationBoxMode)
			{
				case ManipulationBoxMode.ComponentManipulation:
					// With activateManipulationLogic false only the mode is stored; nothing starts
					// and nothing is subscribed.
					if (activateManipulationLogic)
					{
						ToggleManipulation(activateManipulationLogic);
					}
					break;
				case ManipulationBoxMode.RootManipulation:
					if (activateManipulationLogic)
					{
						EncapsulateDesignReview();
					}
					break;
			} 

			// ToggleManipulation already attached subscriptions in component mode, so the flag
			// guard makes this call a no-op there.
			if (activateManipulationLogic)
			{
				AttachActionSubscriptions();
			}
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Allows networking of presenter state
		/// </summary>
		/// <param name="value"></param>
		private void PresenterStateChanged(bool value)
		{
			// The box ends on every presenter change, whether the role is gained or lost.
			EndEncapsulateModel();
			if (_active || _isMonitoring)
			{
				// On losing the presenter role while a box is visible or monitoring runs: undo and
				// layout subscriptions are dropped, monitoring stops, the handler is reparented
				// and the pointer handler removed.
				if (!value)
				{
					if (_isMonitoring)
					{
						if (_hasActionSubscriptions)
						{
							var undoManager = UndoManager.Instance;
							if (undoManager != null)
							{
								if (_currentManipulationBoxMode == ManipulationBoxMode.ComponentManipulation)
								{
									undoManager.AdditionalUndoHandlingActions -= UndoManagerReset;
									undoManager.AdditionalRedoHandlingActions -= UndoManagerReset;
								}
								else if (_currentManipulationBoxMode == ManipulationBoxMode.RootManipulation)
								{
									undoManager.OnCompleteHandlingActions -= UndoManagerReset;
								}
								undoManager.OnCompleteHandlingActions -= _sectionBoxUpdater.UpdateSectioning;
							}

							if (ProductionLayoutManager.Instance != null)
							{
								ProductionLayoutManager.Instance.LayoutUnloadAction -= ManipulationManagerEnd;
							}

							_hasActionSubscriptions = false;
						}

						_isMonitoring = false;
					}

					if (_layoutData != null)
					{
						// Reparents with worldPositionStays false, so the handler keeps its local
						// position, rotation and scale under the default parent.
						_manipulationHandler.transform.SetParent(_defaultParentTransform, false);
					}

					if (_hasEvents)
					{
                        _gestureManager.PointerTriggerPressed -= PointerTriggerPressedHandler;
						_hasEvents = false;
                    }
                }
            }

            // Recorded last, after the cleanup above has run.
            _isPresenter = value;
        }

        /// <summary>
        /// Coroutine that provides on the fly monitoring of the desired target
        /// </summary>
        /// <returns></returns>
        private IEnumerator MonitorSelection()
		{
			_monitoring = true;
			bool isScenery = false;
			// NameToLayer returns -1 for an unknown layer; then no object matches and every focus
			// is treated as none.
			int cadLayer = LayerMask.NameToLayer("CADModel");
			do
			{
				// While the primary trigger is held or a GuidesManager exists, selection is frozen
				// for that frame, but the loop still yields.
				if (!_gestureManager.PrimaryTriggerHeld && GuidesManager.Instance == null)
				{
					GameObject focusedObject = _gazeManager.FocusedObject;
					// Only objects on the CAD layer count as focus.
					if (focusedObject != null && focusedObject.layer != cadLayer)
					{
						focusedObject = null;
					}

					// Focus changed: the old grab loses its box unless it is multi-selected, then
					// the hierarchy stack is unwound back to the base instance.
					if (focusedObject != _focusedObject && _grabbedInstance != null)
					{
						if (!_selectedInstances.Contains(_grabbedInstance))
						{
                            _grabbedInstance.HideBoundingBox();
						}
						// Example: climbing twice from A pushes A then B and grabs C; this loop
						// hides C's nodes, pops and hides B, hides B's nodes, pops and hides A,
						// leaving A grabbed.
						while (_sceneryStack.Count > 0)
						{
							if (_assemblyNodes.ContainsKey(_grabbedInstance))
							{
								foreach (ComponentInstance node in _assemblyNodes[_grabbedInstance])
								{
									node.HideBoundingBox();
								}
							}
							_grabbedInstance = _sceneryStack.Pop();
							_grabbedInstance.HideBoundingBox();
						}
						_assemblyNodes.Clear();
					}

					if (focusedObject != null)
					{
						if (focusedObject != _focusedObject)
						{
							//It checks for everything including GroupedComponents and if the target is a part of a locked group its internal layout data will show as locked and a visual will be given
							_grabbedRoot = null;
							//if statement determines if these checks should be run - if not then nothing should be able to be selected and the model no matter what should be treated as interactable.
							if (!(ComponentManipulationAnalysisManager.Instance != null && ComponentManipulationAnalysisManager
								    .Instance.InCMAMode))
							{
								// Inside a scenery assembly the assembly is the root, and the
								// gazed object itself gets an instance under it.
								_topObject = focusedObject.GetComponentInParent<SceneryAssembly>();
								if (_topObject != null)
								{
									isScenery = true;
									_sceneryStack.Clear();
									_grabbedRoot = _topObject.gameObject;
									_grabbedInstance = ComponentInstance.EnsureComponentInstance(focusedObject, _topObject.transform);
								}
								else if (_canSplitComponents)
								{
									Transform currentTransform = focusedObject.transform;
									Transform lastInstance = null;
									// Walks from the gazed object up to the scene root:
									// lastInstance ends as the nearest ComponentInstance,
									// _grabbedRoot as the outermost one.
									for (; currentTransform != null; currentTransform = currentTransform.parent)
									{
										if (currentTransform.GetComponent<ComponentInstance>() != null)
										{
											if (lastInstance == null)
											{
												lastInstance = currentTransform;
											}
											_grabbedRoot = currentTransform.gameObject;
										}
									}

									if (_grabbedRoot != null)
									{
										int meshCount = 0;
										foreach (MeshRenderer mesh in lastInstance.GetComponentsInChildren<MeshRenderer>())
										{
											if (mesh.gameObject.layer == cadLayer)
											{
												meshCount++;
                                            }
										}
										// If the nearest instance has exactly one CAD-layer mesh
										// it is grabbed whole. Example: with three such meshes,
										// the gazed object gets its own instance under the
										// outermost root.
										if (meshCount == 1)
										{
											_grabbedInstance = lastInstance.GetComponent<ComponentInstance>();
										}
										else
										{
											_grabbedInstance = ComponentInstance.EnsureComponentInstance(focusedObject,
												_grabbedRoot.transform);
										}

										// Split components are treated as scenery, so arrow pad
										// hierarchy navigation applies to them.
										isScenery = true;
										_sceneryStack.Clear();
									}
									else
									{
										isScenery = false;
										_grabbedInstance = null;
									}
								}
								else
								{
									isScenery = false;
									// Default case: the nearest ancestor instance, with its
									// group's visibility turned on.
									_grabbedInstance = focusedObject.GetComponentInParent<ComponentInstance>();

									if (_grabbedInstance != null)
									{
										GroupedComponent groupedComponent = _grabbedInstance.GetComponentInParent<GroupedComponent>();
										if (groupedComponent != null)
										{
											GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex,
												true);
										}
									}
								}
							}
							else
							{
								// In CMA mode only components whose AnalysisTargetComponent allows
								// grabbing can be selected.
								AnalysisTargetComponent atgComponent =
									focusedObject.GetComponentInParent<AnalysisTargetComponent>();
								if (atgComponent != null && atgComponent.CanBeGrabbed)
								{
									isScenery = false;
									_grabbedInstance = focusedObject.GetComponentInParent<ComponentInstance>();
								}
								else
								{
									_grabbedInstance = null;
								}
							}

							if (_grabbedInstance != null)
							{
								// _layoutData keeps the result, which TryEncapsulateModel later
								// reads for ungrouped components; locked ones show a tooltip and,
								// unless scenery, a locked-material box.
								if (LayoutHelpers.DetermineComponentLockedStatus(_grabbedInstance,
									    ComponentManager.Instance, out _layoutData))
								{
									ApplicationManager.Instance.PointerTooltip
										.ShowTooltip(_layoutData.Type.ToString());
									if (!isScenery)
									{
										_grabbedInstance.ShowBoundingBox(_boxLockedMaterial);
									}
								}
								else if (!_manipulationHandler.DetermineActiveObject(_grabbedInstance))
								{
									if (!isScenery)
									{
										_grabbedInstance.ShowBoundingBox(_boxMoveMaterial);
									}
                                    else if (!ApplicationManager.Instance.IsHideSceneryBounds)
										_grabbedInstance.ShowBoundingBox(_boxHierarchyMaterial);
								}
							}

						}
					}
					else
					{
						isScenery = false;
						_grabbedInstance = null;
					}

					if (_grabbedInstance != null)
					{
						// The pointer trigger handler is added only while a selectable, unboxed
						// instance is grabbed; _hasEvents keeps it to one subscription.
						if (!_hasEvents && !_manipulationHandler.DetermineActiveObject(_grabbedInstance))
						{
							_gestureManager.PointerTriggerPressed += PointerTriggerPressedHandler;
							_hasEvents = true;
						}
					}
					else if (_hasEvents)
					{
						_gestureManager.PointerTriggerPressed -= PointerTriggerPressedHandler;
						_hasEvents = false;
					}

					if (focusedObject != _focusedObject)
					{
						if (_focusedObject != null)
						{
							GroupedComponent previousGroup = _focusedObject.GetComponentInParent<GroupedComponent>();
							GroupedComponent newGroup = null;
							if (focusedObject != null)
							{
								newGroup = focusedObject.GetComponentInParent<GroupedComponent>();
							}

							// Group visibility is turned off only when focus leaves for no group
							// or a group with a different index. Example: moving between two
							// members of group 4 keeps it shown.
							if (previousGroup != null && previousGroup != newGroup)
							{
								if ((newGroup != null && previousGroup.GroupedIndex != newGroup.GroupedIndex) ||
								    newGroup == null)
								{
									GroupingManager.Instance.SetGroupingVisibility(previousGroup.GroupedIndex, false);
								}
							}
						}

						_focusedObject = focusedObject;
					}

					// An arrow pad handler is added on entering scenery and removed on leaving it;
					// _isSceneryAssy keeps at most one subscribed.
					if (isScenery && !_isSceneryAssy)
					{
						_isSceneryAssy = true;

						if (_isMultiSelect)
						{
							_gestureManager.ArrowPadPressedDown += SelectMulti;
						}
						else
						{
							_gestureManager.ArrowPadPressedDown += SelectHierarchy;
						}
					}
					else if (!isScenery && _isSceneryAssy)
					{
						_isSceneryAssy = false;

						if (_isMultiSelect)
						{
							_gestureManager.ArrowPadPressedDown -= SelectMulti;
						}
						else
						{
							_gestureManager.ArrowPadPressedDown -= SelectHierarchy;
						}
					}
				}

				// Yields once per frame; because this is a do-while, the body runs once even if
				// monitoring was already off when the coroutine started.
				yield return null;
			} while (_isMonitoring);

			// Exit path repeats the focus-change unwinding, then clears focus and removes every
			// handler this loop added.
			if (_focusedObject != null)
			{
				if (_grabbedInstance != null)
				{
					if (!_selectedInstances.Contains(_grabbedInstance))
					{
						_grabbedInstance.HideBoundingBox();
					}
					while (_sceneryStack.Count > 0)
					{
						if (_assemblyNodes.ContainsKey(_grabbedInstance))
						{
							foreach (ComponentInstance node in _assemblyNodes[_grabbedInstance])
							{
								node.HideBoundingBox();
							}
						}
						_grabbedInstance = _sceneryStack.Pop();
						_grabbedInstance.HideBoundingBox();
                    }
					_assemblyNodes.Clear();
				}
				
				_focusedObject = null;
			}
			
			if (_hasEvents)
			{
                _gestureManager.PointerTriggerPressed -= PointerTriggerPressedHandler;
                _hasEvents = false;
			}

			if (_isSceneryAssy)
			{
				_isSceneryAssy = false;
				if (_isMultiSelect)
				{
					_gestureManager.ArrowPadPressedDown -= SelectMulti;
				}
				else
				{
					_gestureManager.ArrowPadPressedDown -= SelectHierarchy;
				}
			}

			_monitoring = false;
		}
		#endregion

		#region Event Handlers

		private void PointerTriggerPressedHandler()
		{
            // Presses over UI are ignored.
            if (_gazeManager.IsOnUI)
				return;

            // On success the handler unsubscribes; MonitorSelection adds it again only after the
            // grab moves to an instance that is not boxed.
            if (TryEncapsulateModel(_grabbedInstance, out _))
			{
                _gestureManager.PointerTriggerPressed -= PointerTriggerPressedHandler;
                _hasEvents = false;
            }
		}

		/// <summary>
		/// Attempts to encapsulate a manipulatable in the manipulation box, Failure reason message will return the failure cause if this method fails, otherwise it will be null
		/// </summary>
		/// <param name="manipulatable">The desired target of manipulation</param>
		/// <param name="failureReasonMessage">The tuple represents the fail title, and description</param>
		/// <param name="dropToFloorAvailable">Specifies if the target model has undergone a cad model import or is a locally added model, this determines the drop to floor box dimension</param>
		/// <param name="constrainable">boundary that defines the bound of the objects position within a 3D space</param>
		/// <returns></returns>
        private bool TryEncapsulateModel(IManipulatable manipulatable, out Tuple<string,string> failureReasonMessage, IConstrainable constrainable = null, bool? dropToFloorAvailable = null)
		{
			failureReasonMessage = null;
            // Callers must pass a ComponentInstance; any other IManipulatable becomes null here
            // and the next line throws.
            ComponentInstance selected = manipulatable as ComponentInstance;
            bool isScenery = selected.GetComponentInParent<SceneryAssembly>() != null;

			IManipulatable[] manipulatables = null;
			GroupedComponent group = selected.GetComponentInParent<GroupedComponent>();
			// A grouped component boxes its whole group, and one locked member fails the whole
			// request.
			if (group != null)
			{
				List<GroupedComponent> gC = GroupingManager.Instance.GetGroupedCollection(group.GroupedIndex);
				foreach (GroupedComponent component in gC)
				{
					if (_compManager.GetLayoutData(component.gameObject).Type == LayoutComponent.ComponentType.Locked)
					{
						if (XR.External.PreferenceManager.Instance.UnlockComponentQuestionPrompt)
						{
							UnlockPromptQuestionManager.Instance.ShowPrompt(selected);
						}
						failureReasonMessage = new Tuple<string, string>("Manipulation Error", "Selected Component is part of a locked grouping");
						return false;
					}
				}

				manipulatables = new IManipulatable[gC.Count];
				for (int i = 0; i < gC.Count; i++)
				{
					manipulatables[i] = gC[i].GetComponent<ComponentInstance>();
				}
			}
			else
			{
				// Ungrouped lock status comes from _layoutData, the result stored by
				// MonitorSelection's last lock check.
				if (_layoutData != null && _layoutData.Type  == LayoutComponent.ComponentType.Locked)
				{
					if (XR.External.PreferenceManager.Instance.UnlockComponentQuestionPrompt)
					{
						UnlockPromptQuestionManager.Instance.ShowPrompt(selected);
					}
					failureReasonMessage = new Tuple<string, string>("Manipulation Error", "Selected Component is locked");
					return false;
				}
								   
				// An id is assigned before boxing so the forwarded InstanceId can be looked up by
				// receivers.
				selected.AssignInstanceId();
				manipulatables = new IManipulatable[]{selected};
			}
			
			// When dropToFloorAvailable is not given, drop to floor is on for non-scenery and off
			// for scenery.
			BeginEncapsulateModel(true, manipulatables, dropToFloorAvailable.HasValue ? dropToFloorAvailable.Value : !isScenery, false, null, constrainable);
			_selectedObject = selected.gameObject;
			_selectedManipulatables = manipulatables;
			if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
			{
				// Matches NetworkedEncapsulateModels: a group index with true, or an instance id
				// with false.
				if (group != null)
					_manipulationActionListener.EncapsulateModels(group.GroupedIndex, true);
				else
					_manipulationActionListener.EncapsulateModels(selected.InstanceId, false);
			}

			return true;
		}

		private void UndoManagerReset()
		{
			// Outside root mode an undo or redo may move the boxed component, so the box is
			// dropped; in root mode the root is re-boxed only if the handler reports its box
			// changed.
			if (_currentManipulationBoxMode != ManipulationBoxMode.RootManipulation)
			{
				ManipulationManagerReset();
			}
			else if (_manipulationHandler.HasRootManipulationBoxChanged())
			{
				EncapsulateDesignReview();
			}

			if (_isManipulationBoxActive)
			{
				_sectionBoxUpdater.UpdateSectioning();
            }
		}

		private void ManipulationManagerReset()
		{
			// Restores the default parent. Clearing focus makes the next MonitorSelection frame
			// treat any gazed object as new.
			EndEncapsulateModel(_defaultParentTransform);
			
			_focusedObject = null;
			_grabbedInstance = null;
			_grabbedRoot = null;
			ManipulationOn = false;
			if (_manipulationActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
				_manipulationActionListener.ClearManipulationBox();
		}

		/// <summary>
		/// Bound to LayoutUnloadAction: stops monitoring and removes subscriptions, then resets.
		/// </summary>
		private void ManipulationManagerEnd()
		{
			ToggleManipulation(false);
			ManipulationManagerReset();
		}

		private void SelectHierarchy()
		{
			// Ignored while gripping or while a GuidesManager exists.
			if (_gestureManager.IsGripping || GuidesManager.Instance != null)
			{
				return;
			}

			Vector2 joystickRaw = _gestureManager.ArrowPadValue;
			if (joystickRaw.y > 0.1f)
			{
				// Climbing does nothing once the grab is the root itself.
				if (_grabbedInstance.gameObject != _grabbedRoot)
				{
					List<ComponentInstance> instances = new List<ComponentInstance>();
					Transform newGrabbedObject = _grabbedInstance.transform;
					Renderer[] childRenderers;
					ComponentInstance newGrabbedInstance;
					// Steps up through parents until a level has at least one CAD-layer renderer
					// without a showing box, and collects those children.
					do
					{
						newGrabbedObject = newGrabbedObject.parent;
						// Stops below the root: when the next parent is the SceneryAssembly root,
						// the current parent is the highest level that can be grabbed.
						if(newGrabbedObject.parent.gameObject.GetComponent<SceneryAssembly>() && newGrabbedObject.parent.gameObject == _grabbedRoot)
						{
							break;
						}
						if(newGrabbedObject.gameObject == _grabbedRoot)
						{
							return;
						}
						int cadLayer = LayerMask.NameToLayer("CADModel");
						childRenderers = newGrabbedObject.GetComponentsInChildren<Renderer>();
						for (int i = 0; i < childRenderers.Length; i++)
						{
							if(childRenderers[i].gameObject.layer == cadLayer && childRenderers[i].name != "<BoundingBox>")
							{
								newGrabbedInstance = ComponentInstance.EnsureComponentInstance(childRenderers[i].gameObject, _grabbedRoot.transform);
								// Only children not already highlighted are collected; a level
								// whose children all show boxes makes the loop climb another
								// parent.
								if (newGrabbedInstance != null && !newGrabbedInstance.IsBoundingBoxShowing)
								{
									newGrabbedInstance.ShowBoundingBox(_boxHierarchyMaterial);
									instances.Add(newGrabbedInstance);
                                }
							}
						}
					}
					while (instances.Count == 0);

					// The previous grab is pushed so stepping down can restore it; the new level's
					// newly highlighted children are stored for hiding later.
					_sceneryStack.Push(_grabbedInstance);
					_grabbedInstance = ComponentInstance.EnsureComponentInstance(newGrabbedObject.gameObject, _grabbedRoot.transform);
					_grabbedInstance.ShowBoundingBox(_boxHierarchyMaterial);
					_assemblyNodes.Add(_grabbedInstance, instances.ToArray());
				}
			}
			else if (joystickRaw.y < 0.1f)
			{
				if (_sceneryStack.Count > 0)
				{
					foreach (ComponentInstance node in _assemblyNodes[_grabbedInstance])
					{
						node.HideBoundingBox();
					}
					_grabbedInstance.HideBoundingBox();
					_assemblyNodes.Remove(_grabbedInstance);
					_grabbedInstance = _sceneryStack.Pop();
				}
			}
		}

		private void SelectMulti()
		{
			// Acts only while the pointer trigger handler is subscribed, that is, while a
			// selectable instance is grabbed.
			if (!_hasEvents)
			{
				return;
			}

			Vector2 joystickRaw = _gestureManager.ArrowPadValue;
			if (joystickRaw.y > 0.1f)
			{
				if (_grabbedInstance != null)
				{
					// Up toggles the grabbed instance's membership and its hierarchy-material box.
					if (_selectedInstances.Contains(_grabbedInstance))
					{
						_selectedInstances.Remove(_grabbedInstance);
						if (_grabbedInstance.IsBoundingBoxShowing)
						{
							_grabbedInstance.HideBoundingBox();
						}
					}
					else
					{
						if (!_grabbedInstance.IsBoundingBoxShowing)
						{
							_grabbedInstance.ShowBoundingBox(_boxHierarchyMaterial);
						}

						_selectedInstances.Add(_grabbedInstance);
					}
				}
			}
			else if (joystickRaw.y < 0.1f)
			{
				// Below 0.1 clears the whole multi-selection and its boxes.
				foreach (ComponentInstance instance in _selectedInstances)
				{
					instance.HideBoundingBox();
				}
				_selectedInstances.Clear();
			}
		}
		#endregion

		#region ManipulationHandler Helpers
		private void BeginEncapsulateModel(bool recalculateSize = false, IManipulatable[] manipulatables = null,
			bool dropToFloorAvailable = true, bool clientRepresentation = false, Vector3[] transformData = null, IConstrainable constrainable = null)
		{
			// Every box start goes through here, so ManipulationOn and _isManipulationBoxActive
			// always follow the box.
			_manipulationHandler.EncapsulateModel(recalculateSize, manipulatables, dropToFloorAvailable,
				clientRepresentation, transformData, constrainable);
			SetManipulationBoxActiveState(true);
		}

		private void EndEncapsulateModel(Transform defaultParentTransform = null)
		{
			_manipulationHandler.DisableManipulationBox(defaultParentTransform);
			// Forgetting the selection empties the duplicate check in ManipulateSpecifiedModel.
			_selectedManipulatables = null;
			SetManipulationBoxActiveState(false);
		}

		private void SetManipulationBoxActiveState(bool state)
		{
			ManipulationOn = state;
			_isManipulationBoxActive = state;
		}
		#endregion

		#region Networking Coroutines

		private IEnumerator ProcessRequests()
		{
			// StartCoroutine runs the body up to its first yield before returning, so the flag
			// below is set before the caller continues.
			if (_isProcessingRequests)
				yield break;

			_isProcessingRequests = true;

			// Processed lists and failure counters are local to this run.
			List<int> processedEncapsulate = new List<int>();
			Dictionary<int, int> failedEncapsulateCounts = new Dictionary<int, int>();

			List<int> processedSectioning = new List<int>();
			Dictionary<int, int> failedSectioningCounts = new Dictionary<int, int>();
			// Because && binds tighter than ||, this waits while late-join work is pending, no
			// clear was requested and no box is active, or while the handler is still
			// encapsulating, polling every half second of real time.
			while (((LayoutBehaviour.Instance != null && LayoutBehaviour.Instance.UnprocessedRequests)
			        || !SwapMaterialManager.Instance.NetworkedLateJoinProcessed
					|| (SwapComponentManager.Instance != null && !SwapComponentManager.Instance.NetworkedLateJoinProcessed))
			       && !_clearRequests && !_active || _manipulationHandler.ProcessingEncapsulate)
			{
				yield return new WaitForSecondsRealtime(0.5f);
			}

			// Each pass waits half a second of real time, then retries every queued request.
			while ((_delayedEncapsulateRequest.Count > 0 || _delayedSectioningRequests.Count > 0) && !_clearRequests)
			{
				yield return new WaitForSecondsRealtime(0.5f);

				// Manipulation box encapsulation
				if (_delayedEncapsulateRequest.Count > 0)
				{
					foreach (KeyValuePair<int, bool> pair in _delayedEncapsulateRequest)
					{
						bool failed = false;

						// A true value marks the key as a grouped index.
						if (pair.Value)
						{
							IManipulatable[] manipulatables = null;
							List<GroupedComponent> gC = GroupingManager.Instance.GetGroupedCollection(pair.Key);
							if (gC != null)
							{
								manipulatables = new IManipulatable[gC.Count];
								for (int i = 0; i < gC.Count; i++)
								{
									manipulatables[i] = gC[i].GetComponent<ComponentInstance>();
								}

								BeginEncapsulateModel(true, manipulatables, false, true, _networkedManipulationBoxVectors);
								_networkedManipulationBoxVectors = null;
								processedEncapsulate.Add(pair.Key);
							}
							else
								failed = true;
						}
						else if (pair.Key >= 0)
						{
							ComponentInstance cI = ComponentManager.Instance.GetComponentForInstance(pair.Key);
							if (cI != null)
							{
								BeginEncapsulateModel(true, new IManipulatable[] { cI }, false, true, _networkedManipulationBoxVectors);
								_networkedManipulationBoxVectors = null;
								processedEncapsulate.Add(pair.Key);
							}
							else
								failed = true;
						}
						else if (MultiUserManager.Instance.IsLoading)
						{
							failed = true;
						}
						else
						{
							ToggleManipulationVisibility(true, true);
							processedEncapsulate.Add(pair.Key);
							Debug.LogError("Late Manip Box Request - Processed");
						}


						// Failures are counted per key across passes.
						if (failed)
						{
							if (failedEncapsulateCounts.ContainsKey(pair.Key))
							{
								failedEncapsulateCounts[pair.Key] += 1;
							}
							else
								failedEncapsulateCounts.Add(pair.Key, 1);
						}
					}
				}

				// Sectioning Planes Position
				if (_delayedEncapsulateRequest.Count == 0 && _delayedSectioningRequests.Count > 0 && _manipulationHandler.SetupComplete)
				{
					foreach (KeyValuePair<int, Vector3> pair in _delayedSectioningRequests)
					{
						_manipulationHandler.NetworkedSectioningPlaneMovement(pair.Key, pair.Value);
						processedSectioning.Add(pair.Key);
					}
				}

				// Eventually clear failed requests
				foreach (int key in failedEncapsulateCounts.Keys)
				{
					// A key that has failed more than 120 times is dropped. At half a second per
					// pass, 121 passes take about 60.5 seconds.
					if (failedEncapsulateCounts[key] > 120)
						processedEncapsulate.Add(key);
				}

				// Keys are removed after the loops because changing a dictionary while enumerating
				// it throws.
				foreach (int key in processedEncapsulate)
				{
                    _delayedEncapsulateRequest.Remove(key);

                    if (failedEncapsulateCounts.ContainsKey(key))
                        failedEncapsulateCounts.Remove(key);
				}

				foreach (int key in failedSectioningCounts.Keys)
				{
					if (failedSectioningCounts[key] > 120)
						processedSectioning.Add(key);
				}

				foreach (int key in processedSectioning)
				{
					_delayedSectioningRequests.Remove(key);

					if (failedSectioningCounts.ContainsKey(key))
						failedSectioningCounts.Remove(key);
				}
			}
			_isProcessingRequests = false;
		}
		#endregion

		#region Base Unity Methods

		private void AttachActionSubscriptions()
		{
			// The flag adds each handler once; the mode picks the trigger for UndoManagerReset:
			// undo and redo in component mode, on-complete in root mode.
			if (!_hasActionSubscriptions)
			{
				var undoManager = UndoManager.Instance;
				if (undoManager != null)
				{
					if (_currentManipulationBoxMode == ManipulationBoxMode.ComponentManipulation)
					{
						undoManager.AdditionalUndoHandlingActions += UndoManagerReset;
						undoManager.AdditionalRedoHandlingActions += UndoManagerReset;
					}
					else if (_currentManipulationBoxMode == ManipulationBoxMode.RootManipulation)
					{
						undoManager.OnCompleteHandlingActions += UndoManagerReset;
					}
					undoManager.OnCompleteHandlingActions += _sectionBoxUpdater.UpdateSectioning;
				}

				if (ProductionLayoutManager.Instance != null)
				{
					ProductionLayoutManager.Instance.LayoutUnloadAction += ManipulationManagerEnd;
				}

				_hasActionSubscriptions = true;
			}
		}

		private void RemoveActionSubscriptions()
		{
			// Removal mirrors attach using the current mode, so the mode must not change between
			// attach and remove.
			if (_hasActionSubscriptions)
			{
				var undoManager = UndoManager.Instance;
				if (undoManager != null)
				{
					if (_currentManipulationBoxMode == ManipulationBoxMode.ComponentManipulation)
					{
						undoManager.AdditionalUndoHandlingActions -= UndoManagerReset;
						undoManager.AdditionalRedoHandlingActions -= UndoManagerReset;
					}
					else if (_currentManipulationBoxMode == ManipulationBoxMode.RootManipulation)
					{
						undoManager.OnCompleteHandlingActions -= UndoManagerReset;
					}
					undoManager.OnCompleteHandlingActions -= _sectionBoxUpdater.UpdateSectioning;
				}

				if (ProductionLayoutManager.Instance != null)
				{
					ProductionLayoutManager.Instance.LayoutUnloadAction -= ManipulationManagerEnd;
				}

				_hasActionSubscriptions = false;
			}
		}

		/// <summary>
		/// Component mode boxes gazed components picked by MonitorSelection; root mode boxes the
		/// layout's root model.
		/// </summary>
		public enum ManipulationBoxMode
		{
			ComponentManipulation,
			RootManipulation
		}
		
		private void Awake()
		{
			Instance = this;

			// Gaze and gesture managers are read once here, so they must exist before this Awake
			// runs.
			_gazeManager = XR.General.BaseGazeManager.Instance;
			_gestureManager = XR.General.BaseGestureManager.Instance;
			_networkClientMain = BaseNetworkClientMain.Instance;

			if (_networkClientMain != null)
				_networkClientMain.OnPresenterStateChange += PresenterStateChanged;

			ManipulationOn = false;
			
			// Paired with the unregister call in OnDestroy.
			ActiveOutlineEffects.MonitorManipulationChanges(true, this);
		}

        private void OnDestroy()
        {
            // Unsubscribes so the destroyed manager is no longer invoked on presenter changes.
            if (_networkClientMain != null)
                _networkClientMain.OnPresenterStateChange -= PresenterStateChanged;

            ActiveOutlineEffects.MonitorManipulationChanges(false, this);
        }
        #endregion
    }
}
