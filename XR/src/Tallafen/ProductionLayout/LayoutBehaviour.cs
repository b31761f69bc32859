/*
 * Runs the layout editing scene in two directions. Requests arriving through ILayoutActionHandler
 * from the listener registered in Awake are applied to loaded components. Local menu and gaze
 * input goes the other way: it changes the scene, records undo entries and notifies both the
 * action listener and the undo action listener. Requests naming an instance whose component has
 * not loaded yet are stored per instance and per InteractionMode in _actions, and a single
 * ProcessActions coroutine replays them once the component appears. Only one InteractionMode is
 * active at a time, and SetInteractionMode shuts down the old mode's behaviour before starting the
 * new one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using MeshLineRenderer;
using DalriRa;
using Solrelia;
using Solrelia.Checklists;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using Solrelia.ModelManipulation;
using Solrelia.PathAnalysis;
using Solrelia.PathAnalysis.OrthogonalAnimation;
using Solrelia.PointClouds;
using Solrelia.SwapComponent;
using Solrelia.SwapMaterial;
using SELVOTIA;
using TS_Ungroup;
using UnityEngine;
using XR;
using XR.Animation;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.RoomTransition;

namespace Tallafen.ProductionLayout
{
	public class LayoutBehaviour : MonoBehaviour, ILayoutActionHandler
	{
		/// <summary>
		/// Requests waiting for their component to load, keyed by instance id and then by
		/// InteractionMode. Each instance holds at most one pending action per mode, and a newer
		/// request of the same mode replaces the older one. ProcessActions drains this dictionary.
		/// </summary>
		private readonly Dictionary<int, Dictionary<InteractionMode, Action>> _actions = new Dictionary<int, Dictionary<InteractionMode, Action>>();
		/// <summary>
		/// Gates undo, redo and ruler removal. SetActiveState sets it and also passes it to grab,
		/// selection and the UndoManager.
		/// </summary>
		private bool _isActive = true;
		/// <summary>
		/// True while the Undo, Redo and UndoAll gesture handlers are subscribed. HideShow clears
		/// it when hide/show takes over those buttons, and OnDestroy reads it to decide whether to
		/// unsubscribe or to switch hide/show off.
		/// </summary>
		private bool _undoActive = true;

		[Header("Behaviours")]
		[SerializeField]
		private GrabBehaviour grabBehaviour;

		[SerializeField]
		private PositionBehaviour positionBehaviour;

		[SerializeField]
		private SelectionBehaviour selectionBehaviour;

		[SerializeField]
		private UngroupManager ungroupManager;

		[SerializeField]
		private GroupingBehaviour groupBehaviour;

		[Header("Managers")]
		[SerializeField]
		private PathAnalysisManager _pathAnalysisManager;

		[SerializeField]
		private ComponentManipulationAnalysisManager _cmaManager;

		[SerializeField]
		private OrthogonalAnimationManager _orthogAnimManager;

		[Header("Bounding Box Materials")]
		[SerializeField]
		private Material boxLockedMaterial;

		[SerializeField]
		private Material boxHighlightMaterial;

		[Header("UI Elements")]
		[SerializeField]
		private InteractionMenuLayoutManager _layoutMenuManager;

		[SerializeField]
		private InteractionMenuToggle _manipulationBoxToggle;

		[SerializeField]
		private InteractionMenuToggle _grabModeToggle;

		/// <summary>
		/// The local interaction currently owned by this behaviour. PoseChange is also used as an
		/// _actions key for queued pose requests.
		/// </summary>
		public enum InteractionMode
		{
			None,
			ComponentGrab,
			ComponentDelete,
			ComponentLock,
			SceneryPosition,
			Reorient,
			Ungroup,
			ManipulationBox,
			ToolEquipped,
			ComponentGrouping,
			CopyPaste,
			ChecklistPin,
			ChecklistPartNodeSelect,
			PoseChange,
			CMASelectPart,
			OrthogAnimSelectPart
		}

		private ILayoutActionListener _actionListener;

		/// <summary>
		/// Changed only through SetInteractionMode, which reads it to know which mode's behaviour
		/// to switch off.
		/// </summary>
		private InteractionMode _activeInteraction = InteractionMode.None;
		private ComponentManager _compManager;
		private GazeManagerDesktop _gazeManager;
		private GestureManagerDesktop _gestureManager;
		/// <summary>
		/// Set before ProcessActions is started and cleared when the coroutine finishes, so at most
		/// one draining coroutine runs at a time.
		/// </summary>
		private bool _isProcessingActions;
		private bool _isTableMode;
		private MeasurementBehaviour _measurementBehaviour;
		private ManipulationManager _manipulationManager;
		private ChecklistsManager _checklistsManager;
		private ToolManager _toolManager;
		private CopyPasteManager _copyPasteManager;
		private SectionBoxUpdater _sectionBoxUpdater;
		/// <summary>
		/// Mirrors the last value passed to DisplayLockedComponents.
		/// </summary>
		private bool _lockedComponentsVisible;

		public Action<bool> OnTabletopModeChanged;

		public static LayoutBehaviour Instance { get; private set; }
		public bool InteractionActive => _activeInteraction != InteractionMode.None;
		/// <summary>
		/// True while requests are queued here or the listener reports that it is still processing.
		/// </summary>
		public bool UnprocessedRequests => _actions.Count > 0 || _actionListener.ProcessingState();
		public GrabBehaviour GrabBehaviour => grabBehaviour;
		public bool IsTableTop => _isTableMode;
		public bool IncrementMove { get; private set; }
		public Action<bool> OnGrabTogglePressed;
		public Action<bool> OnManipulationBoxTogglePressed;
		/// <summary>
		/// Raised with the instance id and true after a lock, or false after an unlock.
		/// </summary>
		public Action<int, bool> OnComponentLockedStateChanged;

		public Material LockedComponentMaterial => boxLockedMaterial;
		public bool LockedComponentBoundsVisibile => _lockedComponentsVisible;

		public InteractionMenuToggle GrabModeToggle => _grabModeToggle;
		public InteractionMenuToggle ManipulationBoxModeToggle => _manipulationBoxToggle;
		public ManipulationManager ManipulationManager => _manipulationManager;

		// Layouts Interface Methods
		public async Task<bool> ComponentAdd(int instanceId, Guid modelId, bool isComponent, List<Guid> additiveExperiences)
		{
			// Resolves the model by GUID. When the model is found, it loads with a callback that
			// registers its transform for undo, and the method returns true. When it is not found,
			// a placeholder CADFile carrying the GUID as both Id and Name is loaded as a missing
			// model through the MainThreadDispatcher, and the method returns false.
			var file = await LibraryManager.Instance.GetCADFileFromGUIDAsync(modelId);
			if (file != null)
			{
				Action<Transform> undoAction = trans =>
				{
					// A null transform leaves the undo record untouched.
					if (trans != null)
					{
						UndoManager.Instance.SetTransform(instanceId, trans);
					}
				};
				ProductionLayoutManager.Instance.LoadModel(file, instanceId, isComponent, false, undoAction,
																						additiveExperiences);
				return true;
			}
			else
			{
				Debug.LogError("Failed to find file, model ID=" + modelId);
				file = new CADFile();
				file.Id = modelId;
				file.Name = modelId.ToString();
				MainThreadDispatcher.Instance.Call(() =>
				{
					ProductionLayoutManager.Instance.LoadMissingModel(file, instanceId, isComponent, false, null);
				});
				return false;
			}
		}

		public void ComponentLock(int instanceId)
		{
			// A loaded component is locked at once. Otherwise the lock waits until ProcessActions
			// sees the component.
			if (_compManager.GetComponentForInstance(instanceId) != null)
			{
				LockComponent(instanceId);
				return;
			}

			// The lock is queued under ComponentLock, so a repeated lock request replaces the
			// earlier one rather than adding a second entry.
			if (_actions.ContainsKey(instanceId))
			{
				if (_actions[instanceId].ContainsKey(InteractionMode.ComponentLock))
				{
					_actions[instanceId][InteractionMode.ComponentLock] = () => { LockComponent(instanceId); };
				}
				else
				{
					_actions[instanceId].Add(InteractionMode.ComponentLock, () => { LockComponent(instanceId); });
				}
			}
			else
			{
				_actions.Add(instanceId, new Dictionary<InteractionMode, Action>());
				_actions[instanceId].Add(InteractionMode.ComponentLock, () => { LockComponent(instanceId); });
			}

			// Starts the draining coroutine only when none is running. A running one picks up the
			// new entry on its next pass.
			if (!_isProcessingActions)
			{
				_isProcessingActions = true;
				StartCoroutine(ProcessActions());
			}
		}

		public void ComponentRemove(int instanceId, bool isComponent)
		{
			RemoveComponent(instanceId, isComponent);
		}

		public void ComponentTransform(int instanceId, Vector3 position, Vector3 rotation, bool isAnimating = true)
		{
			// A loaded component moves at once with the requested animation flag. Otherwise the
			// move is queued under ComponentGrab, so only the latest position and rotation for the
			// instance survive. The queued call uses SetTransform without the isAnimating
			// argument.
			var component = _compManager.GetComponentForInstance(instanceId);
			if (component != null)
			{
				component.SetTransform(position, rotation, isAnimating);
			}
			else
			{
				if (_actions.ContainsKey(instanceId))
				{
					if (_actions[instanceId].ContainsKey(InteractionMode.ComponentGrab))
					{
						_actions[instanceId][InteractionMode.ComponentGrab] = () =>
						{
							_compManager.GetComponentForInstance(instanceId).SetTransform(position, rotation);
						};
					}
					else
					{
						_actions[instanceId].Add(InteractionMode.ComponentGrab,
							() => { _compManager.GetComponentForInstance(instanceId).SetTransform(position, rotation); });
					}
				}
				else
				{
					_actions.Add(instanceId, new Dictionary<InteractionMode, Action>());
					_actions[instanceId].Add(InteractionMode.ComponentGrab, () =>
					{
						_compManager.GetComponentForInstance(instanceId).SetTransform(position, rotation);
					});
				}

				if (!_isProcessingActions)
				{
					_isProcessingActions = true;
					StartCoroutine(ProcessActions());
				}
			}
		}

		public void ComponentUnlock(int instanceId)
		{
			// Unlocking a component that has not loaded only cancels a queued lock. Nothing is
			// queued for later, and other queued actions for the instance stay.
			if (_compManager.GetComponentForInstance(instanceId) != null)
			{
				UnlockComponent(instanceId);
			}
			else
			{
				if (_actions.ContainsKey(instanceId) && _actions[instanceId].ContainsKey(InteractionMode.ComponentLock))
				{
					_actions[instanceId].Remove(InteractionMode.ComponentLock);
				}
			}
		}

		public void HandleActionTableMode(bool isOn)
		{
			// Applies a table view request arriving through the handler without calling the
			// listener back, unlike TableView.
			SetTableView(isOn);
		}

		public void SealerGunLine(int instanceId, Vector3[] points)
		{
			// Forwards the received sealer line points for this instance to the mesh line manager.
			DrawMeshLineManager.Instance.ReceiveSegment(instanceId, points);
		}

		public void EraseSealerLines(int instanceId)
		{
			DrawMeshLineManager.Instance.EraseClientLines();
		}

		public void EraseSealerLine(int instanceId)
		{
			DrawMeshLineManager.Instance.EraseClientLine(instanceId);
		}

		public void SceneryComponentAdd(int sceneryInstance, int componentInstance, string meshName)
		{
			StartCoroutine(SceneryComponentAddAsync(sceneryInstance, componentInstance, meshName));
		}

		public IEnumerator MonitorSceneryComponentAdd(int sceneryInstance, int componentInstance, string meshName)
		{
			// Runs the add with awaitProdLayout false, so the caller's coroutine does not wait for
			// pending model loads.
			yield return StartCoroutine(SceneryComponentAddAsync(sceneryInstance, componentInstance, meshName, false));
		}

		private IEnumerator SceneryComponentAddAsync(int sceneryInstance, int componentInstance, string meshName,
			bool awaitProdLayout = true)
		{
			// With awaitProdLayout set, this polls every frame until ProductionLayoutManager stops
			// loading, so the scenery and its meshes exist before the lookup.
			var _prodLayoutManager = ProductionLayoutManager.Instance;
			if (_prodLayoutManager.IsLoading && awaitProdLayout)
				Debug.Log("SceneryComponentAdd request came in while ProductionLayoutManager is still processing Model loads");
			while (_prodLayoutManager.IsLoading && awaitProdLayout)
			{
				yield return null;
			}

			var scenery = _compManager.GetSceneryForInstance(sceneryInstance);
			if (scenery != null)
			{
				// The mesh name is split on '|' into the parts GetMeshByName takes. A found mesh
				// becomes a sub component with the given instance id and an empty model GUID. It
				// is registered as disassembled scenery, and its transform is recorded for undo
				// under the mesh name.
				var mesh1 = scenery.GetMeshByName(meshName.Split('|'));
				if (mesh1 != null)
				{
					var subcomponent = ComponentInstance.EnsureComponentInstance(mesh1.gameObject, scenery.transform);
					subcomponent.SetReferences(componentInstance, Guid.Empty, null);
					BaseComponentManager.Instance.AddDisassembledScenery(sceneryInstance, subcomponent);
					UndoManager.Instance.SetTransform(meshName, mesh1);
				}
				else
				{
					Debug.LogWarningFormat("Failed to find mesh ({0}) in scenery {1}", meshName, scenery.name);
				}
			}
			else
			{
				Debug.LogWarningFormat("Failed to find scenery ({0}:{1})", sceneryInstance, meshName);
			}
		}

		public void SetActiveState(bool isActive)
		{
			_isActive = isActive;
			// In collaborative mode the menu variant follows the active flag. In every other mode
			// it is SingleUserLayouts.
			if (ApplicationManager.Instance.OperationMode == OperationMode.Collaborative)
			{
				InteractionMenuManager.Instance.SetInteractionMenuMode(
					_isActive ? InteractionMenuMode.CollaborativeWithGrab : InteractionMenuMode.CollaborativeWithoutGrab);
			}
			else
			{
				InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SingleUserLayouts);
			}

			grabBehaviour.SetActiveState(_isActive);
			selectionBehaviour.SetActiveState(_isActive);
			UndoManager.Instance.SetState(_isActive);
		}

		public void SubComponentAdd(int rootInstance, int componentInstance, string meshName)
		{
			// Uses the same mesh lookup as the scenery case, but against a loaded component. The
			// sub component is not registered for undo, and a missing root only logs a warning
			// instead of being queued.
			var component = _compManager.GetComponentForInstance(rootInstance);
			if (component != null)
			{
				var subNode = component.GetMeshByName(meshName.Split('|'));
				if (subNode != null)
				{
					var subcomponent = ComponentInstance.EnsureComponentInstance(subNode.gameObject, component.transform);
					subcomponent.SetReferences(componentInstance, Guid.Empty, null);
				}
				else
				{
					Debug.LogWarningFormat("Failed to find mesh ({0}) in component {1}", meshName, component.name);
				}
			}
			else
			{
				Debug.LogWarningFormat("Failed to find component ({0}:{1})", rootInstance, meshName);
			}
		}

		public void AutoDimension(int instanceId, Vector3 properties, Vector3 pointA, Vector3 pointB)
		{
			_measurementBehaviour.UpdateAutoDimension(instanceId, properties, pointA, pointB);
		}

		public void MissingComponentBounds(int instanceId, Vector3 vectorValue)
		{
			ComponentInstance component = _compManager.GetComponentForInstance(instanceId);
			// Only placeholder components whose first child is named MissingComponentCube are
			// resized. vectorValue is used as half extents. For (500, 200, 100), the bounds become
			// 1000 by 400 by 200 around the old centre and the local scale becomes (1000, 400,
			// 200). The diagonal of about 1095, divided by 1000, gives 1.095, which is passed to
			// ModelLoaded.
			if (component != null && component.transform.GetChild(0).name == "MissingComponentCube")
			{
				Bounds bounds = component.GetComponentInChildren<MeshNodeViewModel>().RendererBounds;
				Bounds newBounds = new Bounds(bounds.center, bounds.size);
				newBounds.extents = vectorValue;

				component.GetComponentInChildren<MeshNodeViewModel>().RendererBounds = newBounds;
				component.transform.localScale = vectorValue * 2.0f;

				component.SetMissingComponentBounds(vectorValue * 2.0f);

				float MissingComponentBoundsMaxDistance = Vector3.Distance(newBounds.min, newBounds.max) / 1000.0f;
				ApplicationManager.Instance.ModelLoaded(MissingComponentBoundsMaxDistance);
			}
		}

		public void UngroupComponent(int instanceId, string nodeName)
		{
			var component = _compManager.GetComponentForInstance(instanceId);
			if (component != null)
			{
				// Ungroups through the UngroupManager singleton rather than the serialized
				// ungroupManager field.
				UngroupManager.Instance.UngroupNodeFromName(component, nodeName);
			}
			else
			{
				Debug.LogError("No Component Instance available for ID = " + instanceId);
			}
		}

		public void UngroupComponentUndo(int instanceId, string nodeName)
		{
			UngroupManager.Instance.UndoUngroup(instanceId, nodeName);
		}

		public void PoseableComponentAdd(int instance, string poseableModelName)
		{
			// Poseable models are looked up by name, so every participant needs the same model
			// set. An unknown name only logs an error.
			var file = PoseableModelManager.Instance.GetPoseableModelByName(poseableModelName);
			if (file != null)
			{
				ProductionLayoutManager.Instance.LoadPosedModel(file, instance, false, null);
			}
			else
			{
				Debug.LogError($"Unable to find poseable model, ensure all clients are using the same version of application");
			}
		}

		public void PoseablePoseChange(int instance, int poseIndex)
		{
			// A loaded component's PoseController, if it has one, is set at once. Otherwise the
			// pose change is queued under PoseChange, and the latest index wins.
			var component = BaseComponentManager.Instance.GetComponentForInstance(instance);
			if (component != null)
			{
				var posedController = component.GetComponentInChildren<PoseController>();
				if (posedController != null)
				{
					posedController.SetPose(poseIndex);
				}
			}
			else
			{
				if (_actions.ContainsKey(instance))
				{
					if (_actions[instance].ContainsKey(InteractionMode.PoseChange))
					{
						_actions[instance][InteractionMode.PoseChange] = () =>
						{
							var posed = _compManager.GetComponentForInstance(instance).GetComponentInChildren<PoseController>();
							if (posed != null)
							{
								posed.SetPose(poseIndex);
							}
						};
					}
					else
					{
						_actions[instance].Add(InteractionMode.PoseChange, () =>
						{
							var posed = _compManager.GetComponentForInstance(instance).GetComponentInChildren<PoseController>();
							if (posed != null)
							{
								posed.SetPose(poseIndex);
							}
						});
					}
				}
				else
				{
					_actions.Add(instance, new Dictionary<InteractionMode, Action>());
					_actions[instance].Add(InteractionMode.PoseChange, () =>
					{
						var posed = _compManager.GetComponentForInstance(instance).GetComponentInChildren<PoseController>();
						if (posed != null)
						{
							posed.SetPose(poseIndex);
						}
					});
				}

				if (!_isProcessingActions)
				{
					_isProcessingActions = true;
					StartCoroutine(ProcessActions());
				}
			}
		}

		public async Task SliceComponentAdd(int instanceId, Guid outputId, Guid baseModelId, bool isComponent)
		{
			// Searches the base model's outputs for outputId. The first request builds a CADFile
			// for the output from the base model's date, size and renderer recommendations, with
			// the base model as parent. It caches this file on the output's AssociatedCADFile, so
			// later requests reuse the same object.
			var baseModel = await LibraryManager.Instance.GetCADFileFromGUIDAsync(baseModelId);
			CADFile file = null;
			// An unknown base model id leaves file null, so the placeholder is loaded below.
			if (baseModel != null && baseModel.Outputs != null && baseModel.Outputs.Length > 0)
			{
				for (int i = 0; i < baseModel.Outputs.Length; i++)
				{
					if (baseModel.Outputs[i].Id == outputId)
					{
						if (baseModel.Outputs[i].AssociatedCADFile == null)
						{
							file = new CADFile(baseModel.Outputs[i].Id, baseModel.Outputs[i].Name,
								baseModel.ModifiedDate,
								baseModel.FileSize, baseModel.RendererRecommendations, baseModel);
							baseModel.Outputs[i].AssociatedCADFile = file;
						}
						else
						{
							file = baseModel.Outputs[i].AssociatedCADFile;
						}
					}
				}
			}

			// Slices load with no undo callback and no additive experiences. A missing output
			// falls back to a placeholder missing model, as in ComponentAdd.
			if (file != null)
			{
				ProductionLayoutManager.Instance.LoadModel(file, instanceId, isComponent, false, null, new List<Guid>());
			}
			else
			{
				Debug.LogError("Failed to find file, output ID=" + outputId);
				file = new CADFile();
				file.Id = outputId;
				file.Name = outputId.ToString();
				MainThreadDispatcher.Instance.Call(() =>
				{
					ProductionLayoutManager.Instance.LoadMissingModel(file, instanceId, isComponent, false, null);
				});
			}
		}

		public void PointCloudAdd(int instanceId, Guid id, uint readOneInEveryX)
		{
			// An unknown point cloud id is ignored without logging.
			var file = PointCloudManager.Instance.GetPointCloudFile(id);
			if (file != null)
			{
				ProductionLayoutManager.Instance.LoadPointCloud(file, instanceId, readOneInEveryX);
			}
		}

		public void PointCloudRemove(int instanceId)
		{
			// Passes pointCloud as true, so DeleteComponentByInstance removes the instance even
			// when its layout type is not Movable.
			var inst = _compManager.GetComponentForInstance(instanceId);
			DeleteComponentByInstance(inst, false, true);
		}

		public void GroupingComponent(int instanceId, int groupIndex, Vector3 colour)
		{
			// Grouping applies at once to a loaded component. Otherwise it is queued under
			// ComponentGrouping, and the latest group and colour win.
			if (_compManager.GetComponentForInstance(instanceId) != null)
			{
				GroupingManager.Instance.GroupingComponent(instanceId, groupIndex, colour);
			}
			else
			{
				if (_actions.ContainsKey(instanceId))
				{
					if (_actions[instanceId].ContainsKey(InteractionMode.ComponentGrouping))
					{
						_actions[instanceId][InteractionMode.ComponentGrouping] =
							() => { GroupingManager.Instance.GroupingComponent(instanceId, groupIndex, colour); };
					}
					else
					{
						_actions[instanceId].Add(InteractionMode.ComponentGrouping,
							() => { GroupingManager.Instance.GroupingComponent(instanceId, groupIndex, colour); });
					}
				}
				else
				{
					_actions.Add(instanceId, new Dictionary<InteractionMode, Action>());
					_actions[instanceId].Add(InteractionMode.ComponentGrouping,
						() => { GroupingManager.Instance.GroupingComponent(instanceId, groupIndex, colour); });
				}

				if (!_isProcessingActions)
				{
					_isProcessingActions = true;
					StartCoroutine(ProcessActions());
				}
			}
		}

		/// <summary>
		/// A null or empty project id closes the open Caldedor project. Any other id loads it through
		/// a CADFile that carries only that id.
		/// </summary>
		public void SetCaldedorProject(string caldedorProjectID)
		{
			if (string.IsNullOrEmpty(caldedorProjectID))
			{
				StartCoroutine(CaldedorInteractionManager.Instance.CloseCaldedorProject());
				return;
			}
			else
			{
				var file = new CADFile()
				{
					CaldedorId = caldedorProjectID
				};
				ProductionLayoutManager.Instance.LoadCaldedorProject(file);
			}
		}
		// Button Methods

		public void AddComponent(bool isOn)
		{
			// Opens or closes the component browser.
			if (isOn)
				_layoutMenuManager.ComponentVM.Show();
			else
				_layoutMenuManager.ComponentVM.Exit();
		}

		public void DeleteMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.ComponentDelete, isOn);
		}

		public void GrabMode(bool isOn)
		{
			// GrabMode also raises OnGrabTogglePressed, while ActivateGrabMode changes the mode
			// without that event.
			ActivateGrabMode(isOn);
			if (OnGrabTogglePressed != null)
				OnGrabTogglePressed(isOn);
		}

		public void ActivateGrabMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.ComponentGrab, isOn);
		}

		public void GroupMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.ComponentGrouping, isOn);
		}

		public void IncrementMode(bool isOn)
		{
			IncrementMove = isOn;
		}

		public void Info(bool isOn)
		{
			ApplicationManager.Instance.SetShowMetaDataVisibility(isOn);
		}

		public void LockMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.ComponentLock, isOn);
		}

		public void MeasureUnits(bool isOn)
		{
			// The toggle's on state selects inches and the off state selects millimetres.
			ProductionLayoutConfiguration.DimensionUnits = isOn
				? ProductionLayoutConfiguration.UnitType.Inches
				: ProductionLayoutConfiguration.UnitType.Millimeters;
		}

		public void MultiSelectMode(bool isOn)
		{
			grabBehaviour.SetMultiSelect(isOn);
		}

		public void PositionMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.SceneryPosition, isOn);
		}

		public void ReorientMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.Reorient, isOn);
		}

		public void ToolMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.ToolEquipped, isOn);
		}

		public void SaveLayout()
		{
			ProductionLayoutManager.Instance.SaveCurrentExperience(null);
		}

		public void SaveAsNewLayout()
		{
			ProductionLayoutManager.Instance.SaveAsNewExperience(null);
		}

		public void SetIncrementModeOn()
		{
			_layoutMenuManager.SetIncrementToggle(true);
		}

		public void TableView(bool isOn)
		{
			// Ignores calls that would not change the state. Otherwise it tells the listener first
			// and then applies the change locally.
			if (_isTableMode != isOn)
			{
				if (_actionListener != null)
				{
					_actionListener.TableView(isOn);
				}

				SetTableView(isOn);
			}
		}

		public void UngroupMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.Ungroup, isOn);
		}

		public void DeleteComponentByInstance(ComponentInstance instance, bool posedModel = false,
			bool pointCloud = false)
		{
			// Only Movable components take the full delete path, with a listener notice, an undo
			// entry and removal. Other types are removed only when pointCloud is set, and then
			// without an undo entry. In every other case the call does nothing.
			var layoutData = _compManager.GetLayoutData(instance.gameObject);
			if (layoutData.Type == LayoutComponent.ComponentType.Movable)
			{
				if (_actionListener != null)
				{
					_actionListener.ComponentRemove(instance.InstanceId, true);
				}

				if (posedModel)
				{
					// Posed models record a DeletePosedAction keyed by CAD file name. A
					// manipulation handler found under the same parent is reset before the object
					// is removed.
					UndoManager.Instance.Add(new DeletePosedAction(instance.InstanceId, instance.CADFile.Name,
						instance.transform.localPosition, instance.transform.localRotation, true));
					if (instance.transform.parent.GetComponentInChildren<ManipulationHandler>())
					{
						ManipulationManager.Instance.ForceManipulationReset();
					}

					if (ApplicationManager.Instance.UndoActionListener != null)
					{
						ApplicationManager.Instance.UndoActionListener.DeletePosed(instance.InstanceId,
							instance.CADFile.Name, instance.transform.localPosition, instance.transform.localRotation, true);
					}
				}
				else
				{
					// Other components record a DeleteAction carrying the model id, the local pose
					// and the additive experiences.
					UndoManager.Instance.Add(new DeleteAction(instance.InstanceId, instance.ModelId,
						instance.transform.localPosition, instance.transform.localRotation, true,
						layoutData.AdditiveExperiences));
					if (ApplicationManager.Instance.UndoActionListener != null)
					{
						ApplicationManager.Instance.UndoActionListener.Delete(instance.InstanceId, instance.ModelId,
							instance.transform.localPosition, instance.transform.localRotation, true,
							layoutData.AdditiveExperiences);
					}
				}

				// Alternative components of this model are destroyed before the component itself
				// is removed.
				if (instance.OriginalComponentModel != null)
				{
					instance.OriginalComponentModel.DestroyAlterativeComponents();
				}

				RemoveComponent(instance.InstanceId, true);
			}
			else
			{
				if (pointCloud)
				{
					if (_actionListener != null)
					{
						_actionListener.PointCloudRemove(instance.InstanceId);
					}

					RemoveComponent(instance.InstanceId, true);
				}
			}
		}

		public void ManipulationBoxMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.ManipulationBox, isOn);
			if (OnManipulationBoxTogglePressed != null)
				OnManipulationBoxTogglePressed(isOn);
		}

		public void ManipulationBoxComponentSelectionMode(bool isOn)
		{
			if (isOn)
			{
				// The manipulation box toggle's state from before it is forced on is passed along,
				// and then the toggle is set on. Only the on event is handled.
				_manipulationManager.ChangeManipulationBoxMode(ManipulationManager.ManipulationBoxMode.ComponentManipulation,
					_manipulationBoxToggle.LinkedToggle.isOn);
				_manipulationBoxToggle.LinkedToggle.isOn = true;
			}
		}

		public void ManipulationBoxRootSelectionMode(bool isOn)
		{
			if (isOn)
			{
				_manipulationManager.ChangeManipulationBoxMode(ManipulationManager.ManipulationBoxMode.RootManipulation,
					_manipulationBoxToggle.LinkedToggle.isOn);
				_manipulationBoxToggle.LinkedToggle.isOn = true;
			}
		}

		public void ChecklistPinMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.ChecklistPin, isOn);
		}

		public void ChecklistPartNodeSelect(bool isOn)
		{
			SetInteractionMode(InteractionMode.ChecklistPartNodeSelect, isOn);
		}

		public void ComponentManipulationAnalysisPartSelect(bool isOn)
		{
			SetInteractionMode(InteractionMode.CMASelectPart, isOn);
		}

		public void CopyPasteMode(bool isOn)
		{
			SetInteractionMode(InteractionMode.CopyPaste, isOn);
		}

		public void OrthogonalAnimationMovePartSelect(bool isOn)
		{
			SetInteractionMode(InteractionMode.OrthogAnimSelectPart, isOn);
		}
		// Copied Component Methods

		public void LoadCopiedComponent(CADFile file, Experience experience, bool enableGrab = false,
			Action<Transform> onCompleteAction = null)
		{
			LoadComponent(file, experience, enableGrab, onCompleteAction, true);
		}

		// Undo handling

		public void Undo()
		{
			// Undo and Redo do nothing while the layout is inactive.
			if (_isActive)
			{
				UndoManager.Instance.Undo();
			}
		}

		public void UndoAll()
		{
			// Undo all needs an active layout, something to undo and no GuidesManager instance. It
			// asks for confirmation and runs UndoManager.UndoAll only on Yes.
			if (_isActive && UndoManager.Instance.CanUndo && Guides.GuidesManager.Instance == null)
			{
				InteractionMenuManager.Instance.QuestionDlg.Show("Are you sure that you want to undo all changes?",
					QuestionDialogViewModel.Buttons.YesNo, UndoManager.Instance.UndoAll);
			}
		}

		public void Redo()
		{
			if (_isActive)
			{
				UndoManager.Instance.Redo();
			}
		}

		public void HideShow(bool isOn)
		{
			// Hide/show and the undo gestures share buttons. Turning hide/show on unsubscribes
			// Undo, Redo and UndoAll, and turning it off subscribes them again. _undoActive
			// records which of the two holds the buttons.
			if (MultiUserManager.Instance != null)
			{
				MultiUserManager.Instance.SetHideShow(isOn);
				UndoRedo(!isOn);
			}
			else
			{
				VRStart.Instance.SetHideShow(isOn);
				UndoRedo(!isOn);
			}

			_undoActive = !isOn;
		}

		public void ComponentAdded(int instanceId, Guid modelId, bool isComponent, Vector3 position,
			Quaternion rotation, List<Guid> additiveExperiences)
		{
			// Re-adds a component from its GUID. Once the component loads, its transform is
			// registered for undo, its given local position and rotation are restored, and the
			// component list is refreshed. The listener gets the add, plus a transform only when
			// isComponent is true.
			var file = LibraryManager.Instance.GetCADFileFromGUID(modelId);
			ProductionLayoutManager.Instance.LoadModel(file, instanceId, isComponent, false, trans =>
			{
				if (trans != null)
				{
					UndoManager.Instance.SetTransform(instanceId, trans);
					trans.localPosition = position;
					trans.localRotation = rotation;
					_layoutMenuManager.ComponentVM.RefreshView(
						_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);
				}
			}, additiveExperiences);
			if (_actionListener != null)
			{
				_actionListener.ComponentAdd(instanceId, modelId, isComponent, additiveExperiences);
				if (isComponent)
				{
					_actionListener.ComponentTransform(instanceId, position, rotation.eulerAngles);
				}
			}
		}

		public void ComponentDeleted(int instanceId, bool isComponent)
		{
			// Tells the listener, removes the instance locally, and then clears the undo transform
			// record by setting it to null.
			if (_actionListener != null)
			{
				_actionListener.ComponentRemove(instanceId, isComponent);
			}

			RemoveComponent(instanceId, isComponent);

			UndoManager.Instance.SetTransform(instanceId, null);
		}

		public void PosedComponentAdded(int instanceId, string poseableName, Vector3 position, Quaternion rotation)
		{
			// Loads the poseable model by name and restores the given pose after the load. The
			// listener always gets both the add and the transform.
			ProductionLayoutManager.Instance.LoadPosedModel(PoseableModelManager.Instance.GetPoseableModelByName(poseableName),
				instanceId, false, trans =>
				{
					UndoManager.Instance.SetTransform(instanceId, trans);
					trans.localPosition = position;
					trans.localRotation = rotation;
					_layoutMenuManager.ComponentVM.RefreshView(true);
				});
			if (_actionListener != null)
			{
				_actionListener.PosedComponentAdd(instanceId, poseableName);
				_actionListener.ComponentTransform(instanceId, position, rotation.eulerAngles);
			}
		}


		public void AddPointCloudUndoHandler(int instanceId, Guid id, uint readOneInEvery)
		{
			// Reloads a point cloud with the same sampling and tells the listener, without adding
			// an undo entry.
			var file = PointCloudManager.Instance.GetPointCloudFile(id);
			ProductionLayoutManager.Instance.LoadPointCloud(file, instanceId, readOneInEvery);
			if (_actionListener != null)
			{
				_actionListener.PointCloudAdd(instanceId, id, readOneInEvery);
			}
		}

		public void ComponentLocked(int instanceId)
		{
			if (_actionListener != null)
			{
				_actionListener.ComponentLock(instanceId);
			}

			LockComponent(instanceId);

			// While lock mode is on, the locked box is shown, so the view matches a lock made by
			// the user.
			if (_activeInteraction == InteractionMode.ComponentLock)
			{
				var comp = BaseComponentManager.Instance.GetComponentForInstance(instanceId);
				comp.ShowBoundingBox(boxLockedMaterial);
			}
		}

		public void ComponentUnlocked(int instanceId)
		{
			if (_actionListener != null)
			{
				_actionListener.ComponentUnlock(instanceId);
			}

			UnlockComponent(instanceId);

			// In lock mode, the box is set back to the highlight material and then hidden.
			if (_activeInteraction == InteractionMode.ComponentLock)
			{
				var comp = BaseComponentManager.Instance.GetComponentForInstance(instanceId);
				comp.ShowBoundingBox(boxHighlightMaterial);
				comp.HideBoundingBox();
			}
		}

		public void ComponentGroupUnlock(int groupID)
		{
			// Unlocks every member of the group one by one, and each member gets its own listener
			// notice.
			foreach (var comp in GroupingManager.Instance.GetGroupedComponentCollection(groupID))
			{
				ComponentUnlocked(comp.InstanceId);
			}
		}

		public bool IsProcessingActions()
		{
			return _isProcessingActions;
		}

		public void LoadPointCloud(CADFile file, uint readOneInEvery)
		{
			// CurrentInstanceId supplies the id shared by the load, the AddPointCloudAction, the
			// undo listener and the action listener.
			var instanceId = _compManager.CurrentInstanceId();
			ProductionLayoutManager.Instance.LoadPointCloud(file, instanceId, readOneInEvery);

			UndoManager.Instance.Add(new AddPointCloudAction(instanceId, file.Id, readOneInEvery));
			if (ApplicationManager.Instance.UndoActionListener != null)
			{
				ApplicationManager.Instance.UndoActionListener.AddPointCloud(instanceId, file.Id, readOneInEvery);
			}

			if (_actionListener != null)
			{
				_actionListener.PointCloudAdd(instanceId, file.Id, readOneInEvery);
			}
		}

		public void DeletePointCloud(int instanceId)
		{
			var inst = _compManager.GetComponentForInstance(instanceId);
			DeleteComponentByInstance(inst, false, true);
		}

		public void GrabGhostSnapToggleValueChanged(bool shouldSnap)
		{
			// Sets grab snapping directly on the grab behaviour.
			grabBehaviour.IsGrabSnapToggleOn = shouldSnap;
		}

		private void CloseSelection()
		{
		}

		private void DeleteComponent()
		{
			// This is the delete mode's selection callback. It does nothing while the gaze is on
			// UI.
			if (_gazeManager.IsOnUI)
				return;

			var focusedObject = _gazeManager.FocusedObject;
			if (focusedObject != null)
			{
				var assy = focusedObject.GetComponentInParent<SceneryAssembly>();
				if (assy != null)
				{
					// Scenery is removed only after confirmation. The assembly whose CadFile is
					// AssemblyManager's own is never offered for removal.
					if (assy.CadFile != AssemblyManager.Instance.CadFile)
					{
						InteractionMenuManager.Instance.QuestionDlg.Show(
							$"<b>{assy.ModelName}</b>\nAre you sure that you want to remove the scenery assembly?",
							QuestionDialogViewModel.Buttons.YesNo, () => RemoveFocusedScenery(assy));
					}
				}
				else
				{
					var component = focusedObject.GetComponentInParent<ComponentInstance>();
					if (component != null)
					{
						var posedModel = false;
						var alternativeComponent = component.GetComponentInParent<AlternativeComponentModel>();
						// Selecting an alternative deletes its original component instance. The
						// posed flag is read only from non-alternative components, so an
						// alternative's original is deleted on the regular model path.
						if ((bool)alternativeComponent)
						{
							component = alternativeComponent.OriginalComponentModel.ComponentInstance;
						}
						else
						{
							if (component.CADFile != null)
							{
								posedModel = component.CADFile.IsPosedModel;
							}
						}

						DeleteComponentByInstance(component, posedModel);
					}
				}
			}
		}

		private void DeleteMeasurement()
		{
			var focusedObject = _gazeManager.FocusedObject;
			if (focusedObject != null)
			{
				// Check if it is a measurement
				var ruler = focusedObject.GetComponentInParent<RulerLine>();
				if (ruler != null)
				{
					// Removes the gazed ruler with tap audio when the layout is active or the
					// ruler is a client ruler. Otherwise it plays the fail sound.
					if (_isActive || ruler.IsClientRuler)
					{
						AudioFeedbackManager.Instance.Tap(ruler.transform.position);
						ruler.Remove();
					}
					else
					{
						AudioFeedbackManager.Instance.Fail(ruler.transform.position);
					}
				}
			}
		}

		private void LoadSelectedComponent(CADFile file, Experience experience, bool enableGrab = true,
			Action<Transform> onCompleteAction = null)
		{
			// Reached through the component browser's ModelSelected event, with grab enabled by
			// default.
			LoadComponent(file, experience, enableGrab, onCompleteAction);
		}

		private async Task LoadComponent(CADFile file, Experience experience, bool enableGrab = true,
			Action<Transform> onCompleteAction = null, bool loadAsComponent = false)
		{
			// This id is read once and used for the load and for every listener and undo call
			// below.
			var instanceId = _compManager.CurrentInstanceId();

			var additiveExperiences = new List<Guid>();

			// Handles three cases: a Caldedor project, a posed model, or a regular CAD model.
			if (!string.IsNullOrEmpty(file.CaldedorId))
			{
				ProductionLayoutManager.Instance.LoadCaldedorProject(file);
				// Caldedor projects cannot be grabbed, so grab mode is not switched on for them.
				enableGrab = false;
				if (_actionListener != null)
				{
					// Assumes layouts load on client without changing config
					// Currently theres no need for it to be otherwise
					_actionListener.OpenCaldedorProject(file.CaldedorId);
				}
			}
			else if (file.IsPosedModel)
			{
				ProductionLayoutManager.Instance.LoadPosedModel(file, instanceId, true, trans =>
				{
					// onCompleteAction runs first, so the AddPosedAction records the pose after
					// any change the caller makes.
					if (onCompleteAction != null)
					{
						onCompleteAction(trans);
					}

					UndoManager.Instance.Add(new AddPosedAction(instanceId, file.Name, trans.localPosition,
						trans.localRotation, true));
					if (ApplicationManager.Instance.UndoActionListener != null)
					{
						ApplicationManager.Instance.UndoActionListener.AddPosed(instanceId, file.Name,
							trans.localPosition, trans.localRotation, true);
					}

					_layoutMenuManager.ComponentVM.RefreshView(
						_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);
				});
				if (_actionListener != null)
				{
					_actionListener.PosedComponentAdd(instanceId, file.Name);
				}
			}
			else
			{
				// A supplied experience is copied into ExperienceData and then reported as not
				// recognised. The load still continues, with no additive experiences.
				if (experience != null)
				{
					ExperienceData.ModelId = file.Id;
					ExperienceData.Experience = new Experience(experience);
					var tallafenType = ExperienceData.Experience.Type;
					if (string.IsNullOrEmpty(tallafenType))
					{
						tallafenType = ExperienceData.Experience.Name;
					}

					Debug.LogError("Experience not recognised for Layouts: " + tallafenType);
				}
				else
				{
					// Without an experience, every Animation or PMI experience of the file is
					// passed to the load as an additive experience.
					if (file.Experiences != null)
					{
						for (var i = 0; i < file.Experiences.Length; i++)
						{
							var type = file.Experiences[i].Type;
							if (type == "Animation" || type == "PMI")
							{
								additiveExperiences.Add(file.Experiences[i].Id);
							}
						}
					}
				}

				// A slice counts as scenery when its base model is scenery. Scenery loads as
				// scenery unless the browser's LoadSceneryAsComponent or loadAsComponent is set.
				// For example, a scenery file coming through LoadCopiedComponent has
				// loadAsComponent true and loads as a component.
				bool isScenery = false;
				if (file.BaseModelCADFile != null)
				{
					isScenery = LibraryManager.Instance.IsSceneryFile(file.BaseModelCADFile);
				}
				var isComponent = (!LibraryManager.Instance.IsSceneryFile(file) && !isScenery) ||
				                  _layoutMenuManager.ComponentVM.LoadSceneryAsComponent || loadAsComponent;
				ProductionLayoutManager.Instance.LoadModel(file, instanceId, isComponent, true, trans =>
				{
					// As with posed models, onCompleteAction runs before the undo entry. A null
					// transform skips the undo entry, the list refresh and the minimap update.
					if (onCompleteAction != null)
					{
						onCompleteAction(trans);
					}

					if (trans != null)
					{
						UndoManager.Instance.Add(new AddAction(instanceId, file.Id, trans.localPosition,
							trans.localRotation, isComponent, additiveExperiences));
						if (ApplicationManager.Instance.UndoActionListener != null)
						{
							ApplicationManager.Instance.UndoActionListener.Add(instanceId, file.Id,
								trans.localPosition, trans.localRotation, isComponent, additiveExperiences);
						}

						_layoutMenuManager.ComponentVM.RefreshView(
							_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);
						MinimapManager.Instance.UpdateMapRender();
					}
				}, additiveExperiences);

				Debug.LogFormat("In LoadComponent, sending ComponentAdd call with InstanceID = {0}, ModelID = {1}",
					instanceId, file.Id);
				if (_actionListener != null)
				{
					// Slices are sent with their base model id, which SliceComponentAdd needs to
					// find the output. Other models are sent with their additive experiences.
					if (file.BaseModelCADFile != null)
					{
						_actionListener.SliceComponentAdd(instanceId, file.Id, file.BaseModelCADFile.Id, isComponent);
					}
					else
					{
						_actionListener.ComponentAdd(instanceId, file.Id, isComponent, additiveExperiences);
					}
				}
			}

			if (enableGrab)
			{
				// Grab is switched on through the menu toggle rather than through
				// SetInteractionMode.
				_layoutMenuManager.SetGrabModeToggle(true);
			}
		}

		private void LockComponent(int instanceId)
		{
			// Marks the layout data Locked, ends any manipulation of the component, passes the
			// state to swap components and raises OnComponentLockedStateChanged with true. The
			// component must be loaded, which queued requests ensure through ProcessActions.
			var layoutData = _compManager.GetLayoutDataById(instanceId);
			layoutData.Type = LayoutComponent.ComponentType.Locked;

			var component = _compManager.GetComponentForInstance(instanceId);
			ManipulationManager.IfManipulatingDisableManipulation(component);
			SwapComponentManager.Instance.SetComponentsLockedState(component, LayoutComponent.ComponentType.Locked);
			if (OnComponentLockedStateChanged != null)
				OnComponentLockedStateChanged(instanceId, true);
		}

		private IEnumerator MonitorLayoutLoad()
		{
			// Started only when a listener exists. Once the layout has loaded, it asks the network
			// client, if there is one, for the current state.
			yield return new WaitUntil(() => ProductionLayoutManager.Instance.HasLayoutLoaded);
			if (BaseNetworkClientMain.Instance != null)
				BaseNetworkClientMain.Instance.RequestState();
		}

		private IEnumerator ProcessActions()
		{
			// processed holds the ids to drop after each pass. failCounts lives for the whole run
			// and counts the passes in which an instance's component was still missing.
			var processed = new List<int>();
			var failCounts = new Dictionary<int, int>();

			// Nothing runs until the application reports that everything is loaded.
			if (!ApplicationManager.Instance.IsEverythingLoaded)
			{
				yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
			}

			while (_actions.Count > 0)
			{
				// Each pass waits half a second of real time, so timeScale does not slow it.
				yield return new WaitForSecondsRealtime(.5f);
				processed.Clear();
				foreach (var instance in _actions.Keys)
				{
					// All queued modes for a loaded instance run in one pass, in the inner
					// dictionary's enumeration order, and the instance is then dropped.
					if (_compManager.GetComponentForInstance(instance) != null)
					{
						// Can process
						foreach (var action in _actions[instance])
						{
							action.Value();
						}

						processed.Add(instance);
					}
					else
					{
						if (failCounts.ContainsKey(instance))
						{
							failCounts[instance]++;
						}
						else
						{
							failCounts.Add(instance, 1);
						}
					}
				}

				foreach (var instance in failCounts.Keys)
				{
					// An instance still missing after more than 120 passes, about 60 seconds at
					// half a second each, is logged and dropped with its queued actions.
					if (failCounts[instance] > 120) // assumes Process Action is being executed every half second
					{
						Debug.LogWarningFormat("Rejecting failed action for instance {0}", instance);
						processed.Add(instance);
					}
				}

				// Removal happens after the loops, because a Dictionary cannot change while its
				// keys are being enumerated.
				foreach (var instance in processed)
				{
					_actions.Remove(instance);
					if (failCounts.ContainsKey(instance))
					{
						failCounts.Remove(instance);
					}
				}
			}

			// Cleared only once the queue is empty, so the next queued request starts a new
			// coroutine.
			_isProcessingActions = false;
		}

		private void RemoveComponent(int instanceId, bool isComponent)
		{
			GameObject instance = null;
			// isComponent picks the lookup, either by component instance or by scenery instance.
			// Only components notify the checklists.
			if (isComponent)
			{
				var toRemove = _compManager.GetComponentForInstance(instanceId);
				if (toRemove != null)
				{
					instance = toRemove.gameObject;
					ChecklistsManager.Instance.NotifyLayoutsModelRemoved(toRemove);
				}
			}
			else
			{
				var toRemove = _compManager.GetSceneryForInstance(instanceId);
				if (toRemove != null)
				{
					instance = toRemove.gameObject;
				}
			}

			// Clears multi-user instances, material swaps, outline changes and the component
			// manager entry, then deactivates and destroys the object. Animation and PMI tracking
			// for the id is dropped afterwards, and the list is refreshed.
			if (instance != null)
			{
				if (MultiUserManager.Instance != null)
				{
					MultiUserManager.Instance.GetComponentManager.RemoveFromInstances(instance.transform);
				}

				SwapMaterialManager.Instance.RemoveModelReferences(instance.transform);
				SwapMaterialManager.Instance.RemoveMaterialChanges(instanceId);
				
				ProductStructureManager.Instance.NetworkRemoveOutlineChanges(instanceId);

				_compManager.Remove(instanceId, instance);
				instance.SetActive(false);
				Destroy(instance);

				BaseAnimationManager.Instance.RemoveTrackedAnimationExperience(instanceId);
				PMIManager.Instance.RemoveTrackedPMIExperience(instanceId);

				_layoutMenuManager.ComponentVM.RefreshView(_layoutMenuManager.ComponentVM.CurrentDataViewMode !=
				                                           EDataViewMode.Scenery);
			}
			else
			{
				// When nothing is loaded under the id, any pending load for it is cancelled, so a
				// removal that arrives during a load still takes effect.
				ProductionLayoutManager.Instance.CancelLoad(instanceId);
			}

			MinimapManager.Instance.UpdateMapRender();
		}

		private void RemoveFocusedScenery(SceneryAssembly assy)
		{
			if (_actionListener != null)
			{
				_actionListener.ComponentRemove(assy.InstanceId, false);
			}

			// Scenery deletes record a DeleteAction with isComponent false and no additive
			// experiences before the removal.
			UndoManager.Instance.Add(new DeleteAction(assy.InstanceId, assy.CadFile.Id, assy.transform.localPosition,
				assy.transform.localRotation, false, new List<Guid>()));
			if (ApplicationManager.Instance.UndoActionListener != null)
			{
				ApplicationManager.Instance.UndoActionListener.Delete(assy.InstanceId, assy.CadFile.Id,
					assy.transform.localPosition, assy.transform.localRotation, false, new List<Guid>());
			}

			RemoveComponent(assy.InstanceId, false);
			BaseComponentManager.Instance.Remove(assy.InstanceId, assy.gameObject);
			assy.gameObject.SetActive(false);
			Destroy(assy.gameObject);

			_layoutMenuManager.ComponentVM.RefreshView(
				_layoutMenuManager.ComponentVM.CurrentDataViewMode != EDataViewMode.Scenery);
			MinimapManager.Instance.UpdateMapRender();
		}

		private void SetInteractionMode(InteractionMode mode, bool isOn)
		{
			// Turning on the active mode, or turning off a mode that is not active, does nothing.
			// For example, with ComponentGrab active, DeleteMode(false) returns here, while
			// DeleteMode(true) disables grab and enables delete selection.
			if (_activeInteraction == mode && isOn || _activeInteraction != mode && !isOn)
			{
				return;
			}

			// The current mode's behaviour is shut down first, both when switching to another mode
			// and when turning the current one off.
			switch (_activeInteraction)
			{
				case InteractionMode.ComponentDelete:
					DisplayLockedComponents(false);
					selectionBehaviour.DisableSelection();
					break;
				case InteractionMode.ComponentLock:
					DisplayLockedComponents(false);
					selectionBehaviour.DisableSelection();
					break;
				case InteractionMode.ComponentGrab:
					grabBehaviour.DisableGrab();
					break;
				case InteractionMode.SceneryPosition:
					positionBehaviour.StopPositioning();
					break;
				case InteractionMode.Reorient:
					DisplayLockedComponents(false);
					ResetComponentManager.Instance.NoLongerListenForGesture();
					break;
				case InteractionMode.Ungroup:
					ungroupManager.DisableUngroup();
					break;
				case InteractionMode.ManipulationBox:
					_manipulationManager.ToggleManipulation(false);
					break;
				case InteractionMode.ChecklistPin:
					Debug.LogWarning("Leaving ChecklistPin mode");
					_checklistsManager.SetInPinMode(false);
					break;
				case InteractionMode.ChecklistPartNodeSelect:
					Debug.LogWarning("Leaving ChecklistPartSelect mode");
					_checklistsManager.SetInPartSelectMode(false);
					break;
				case InteractionMode.ToolEquipped:
					_toolManager.ExitToolMode();
					break;
				case InteractionMode.ComponentGrouping:
					groupBehaviour.DisableGrouping();
					break;
				case InteractionMode.CopyPaste:
					_copyPasteManager.SetCopyPasteState(false);
					break;
				case InteractionMode.CMASelectPart:
					selectionBehaviour.DisableSelection();
					break;
				case InteractionMode.OrthogAnimSelectPart:
					selectionBehaviour.DisableSelection();
					break;
			}

			if (isOn)
			{
				// _activeInteraction is set before the new behaviour is enabled. ToolEquipped and
				// PoseChange enable nothing here. Delete selection uses red, lock selection grey,
				// and the two part selection modes cyan.
				_activeInteraction = mode;
				switch (_activeInteraction)
				{
					case InteractionMode.ComponentDelete:
						DisplayLockedComponents(true);
						selectionBehaviour.EnableSelection(DeleteComponent, Color.red, true);
						break;
					case InteractionMode.ComponentLock:
						DisplayLockedComponents(true);
						selectionBehaviour.EnableSelection(UserLockComponent, Color.grey, false);
						break;
					case InteractionMode.ComponentGrab:
						grabBehaviour.EnabledGrab();
						break;
					case InteractionMode.SceneryPosition:
						positionBehaviour.StartPositioning();
						break;
					case InteractionMode.Reorient:
						DisplayLockedComponents(true);
						ResetComponentManager.Instance.SetToListenForGesture();
						break;
					case InteractionMode.Ungroup:
						ungroupManager.EnableUngroup();
						break;
					case InteractionMode.ManipulationBox:
						_manipulationManager.ToggleManipulation(true);
						break;
					case InteractionMode.ChecklistPin:
						_checklistsManager.SetInPinMode(true);
						break;
					case InteractionMode.ChecklistPartNodeSelect:
						_checklistsManager.SetInPartSelectMode(true);
						break;
					case InteractionMode.ToolEquipped:
						break;
					case InteractionMode.ComponentGrouping:
						groupBehaviour.EnableGrouping();
						break;
					case InteractionMode.CopyPaste:
						_copyPasteManager.SetCopyPasteState(true);
						break;
					case InteractionMode.CMASelectPart:
						selectionBehaviour.EnableSelection(ComponentManipulationAnalysisPartSelect, Color.cyan, false);
						break;
					case InteractionMode.OrthogAnimSelectPart:
						selectionBehaviour.EnableSelection(OrthogonalAnimationPartSelect, Color.cyan, false);
						break;
					case InteractionMode.PoseChange:
						break;
				}
			}
			else
			{
				// Turning a mode off always returns to None, not to an earlier mode.
				_activeInteraction = InteractionMode.None;
			}
		}

		private void SetTableView(bool isOn)
		{
			// Stores the mode and raises OnTabletopModeChanged before updating the menus and
			// starting the animation.
			_isTableMode = isOn;
			if (OnTabletopModeChanged != null)
				OnTabletopModeChanged(_isTableMode);
			if (MenuRowLayoutManage.Instance != null)
				MenuRowLayoutManage.Instance.SetTabletopViewToggle(isOn);

			if (ProductionLayoutManager.Instance != null)
			{
				// Saving is offered only outside table view, when signed in and not authoring, and
				// either with no network client or as presenter. A signed-in presenter leaving
				// table view can save, but the same user entering it cannot.
				MenuRowLayoutManage.Instance.SetSaveState(!isOn && WebClientManager.Instance.IsSignedIn && !ProductionLayoutManager.Instance.IsAuthoring &&
				                                          (BaseNetworkClientMain.Instance == null || (BaseNetworkClientMain.Instance != null &&
				                                          ((BaseNetworkClientMain.Instance.IsPresenter)))));
				// Navigation auto-generation is allowed only outside table view.
				NavigationManager.Instance.SetCanAutoGenerate(!isOn);

				StartCoroutine(ToggleTableView(isOn));
			}
		}

		private void ShowClosePrompt(Action closeAction)
		{
			// Bound to ApplicationManager.OnChooseModel. Every confirmed choice ends by handing
			// closeAction to UnloadProductionLayout.
			var plm = ProductionLayoutManager.Instance;

			// Show a save prompt if this is not an authored experience
			if (!plm.IsAuthoring)
			{
				var text = plm.IsDesignReview ? "Design Review" : "Layout";
				if (WebClientManager.Instance.IsSignedIn)
				{
					// Signed-in users get three choices: save as a new experience, save the
					// current one, or leave without saving. The save-as call also receives a
					// callback that reopens this same prompt.
					InteractionMenuLayoutManager.Instance.LayoutSaveQuestionPanel.Show(text, plm.LastLayoutSaveInfo,
						() =>
						{
							plm.SaveAsNewExperience(() => { plm.UnloadProductionLayout(closeAction); }, true, false,
								() => { ShowClosePrompt(closeAction); });
						}, () => { plm.SaveCurrentExperience(() => { plm.UnloadProductionLayout(closeAction); }); },
						() => { plm.UnloadProductionLayout(closeAction); });
				}
				else
				{
					InteractionMenuManager.Instance.QuestionDlg.Show($"Do you want to leave {text} mode?",
						QuestionDialogViewModel.Buttons.YesNo, () => { plm.UnloadProductionLayout(closeAction); });
				}
			}
			else
			{
				InteractionMenuManager.Instance.QuestionDlg.Show("Do you want to leave Authoring mode?",
					QuestionDialogViewModel.Buttons.YesNo, () => { plm.UnloadProductionLayout(closeAction); });
			}
		}

		private IEnumerator ToggleTableView(bool isOn)
		{
			// If the user is sufferring from motion-sickness, the transition loading might be missing outside the table.
			// If motion-sickness is active and the user sends that command, we should prevent the quadTree from being enable
			if (isOn && ApplicationManager.Instance.IsTransitionMode)
			{
				TransitionManager.Instance.DisableQuadTrees();
			}
			
			// Table view shrinks the layout to one tenth and raises it by 0.8 units, and the
			// rulers are scaled to match.
			Vector3 scale = isOn ? Vector3.one / 10.0f : Vector3.one;
			Vector3 position = isOn ? new Vector3(0.0f, 0.8f, 0.0f) : Vector3.zero;

			RulerDisplayManager.Instance.SetGlobalScale(isOn ? 0.1f : 1.0f);

			var val = 0f;
			Vector3 startScale = _compManager.transform.localScale;
			Vector3 startPosition = _compManager.transform.localPosition;
			// val grows by twice the frame time, so the transition lasts about half a second,
			// which is about 30 frames at 60 frames per second. Vector3.Lerp clamps at 1, so the
			// last frame lands exactly on the target. Sectioning is updated every frame while the
			// layout moves.
			do
			{
				yield return null;
				val += Time.deltaTime * 2;
				_compManager.transform.localScale = Vector3.Lerp(startScale, scale, val);
				_compManager.transform.localPosition = Vector3.Lerp(startPosition, position, val);
				_measurementBehaviour.transform.localScale = Vector3.Lerp(startScale, scale, val);
				_sectionBoxUpdater.UpdateSectioning();
			} 
			while (val < 1);

			// If the user has re-enabled motion sickness and have not sfferred any additional scaling/moving, we should re-enable the quadTree
			if (!isOn && ApplicationManager.Instance.IsTransitionMode)
			{
				TransitionManager.Instance.EnableQuadTrees();
			}
			// The final sectioning, the copy-paste bounds and the minimap use the finished scale.
			_sectionBoxUpdater.UpdateSectioning();

			CopyPasteManager.Instance.UpdateBoundsScale();
			MinimapManager.Instance.UpdateMapRender();
		}

		private void UnlockComponent(int instanceId)
		{
			// Mirrors LockComponent but does not end manipulation, and raises
			// OnComponentLockedStateChanged with false.
			var layoutData = _compManager.GetLayoutDataById(instanceId);
			layoutData.Type = LayoutComponent.ComponentType.Movable;

			var component = _compManager.GetComponentForInstance(instanceId);
			SwapComponentManager.Instance.SetComponentsLockedState(component, LayoutComponent.ComponentType.Movable);

			if (OnComponentLockedStateChanged != null)
				OnComponentLockedStateChanged(instanceId, false);
		}

		private void UserLockComponent()
		{
			// This is lock mode's selection callback, which toggles the gazed component between
			// Movable and Locked. Scenery is ignored.
			if (_gazeManager.IsOnUI)
				return;

			var focused = _gazeManager.FocusedObject;
			if (focused != null)
			{
				if (!focused.GetComponentInParent<SceneryAssembly>())
				{
					var component = focused.GetComponentInParent<ComponentInstance>();
					AlternativeComponentModel alternativeComponent = null;
					// An alternative model is mapped to its original for the state change, while
					// the bounding box is drawn on the alternative's own instance.
					if (component != null && component.AlternativeComponentModel != null)
					{
						alternativeComponent = component.AlternativeComponentModel;
						component = alternativeComponent.OriginalComponentModel.ComponentInstance;
					}

					if (component != null)
					{
						var layoutData = _compManager.GetLayoutData(component.gameObject);
						// The lock runs in this order: listener, undo entry, state change, box,
						// tooltip, undo listener.
						if (layoutData.Type == LayoutComponent.ComponentType.Movable)
						{
							if (_actionListener != null)
							{
								_actionListener.ComponentLock(component.InstanceId);
							}

							UndoManager.Instance.Add(new LockAction(component.InstanceId));
							LockComponent(component.InstanceId);
							if (alternativeComponent == null)
							{
								component.ShowBoundingBox(boxLockedMaterial);
							}
							else
							{
								alternativeComponent.ComponentInstance.ShowBoundingBox(boxLockedMaterial);
							}

							ApplicationManager.Instance.PointerTooltip.ShowTooltip(component.CADFile.Name + " - " +
							                                                       layoutData.Type);
							if (ApplicationManager.Instance.UndoActionListener != null)
							{
								ApplicationManager.Instance.UndoActionListener.Lock(component.InstanceId);
							}
						}
						else if (layoutData.Type == LayoutComponent.ComponentType.Locked)
						{
							if (_actionListener != null)
							{
								_actionListener.ComponentUnlock(component.InstanceId);
							}

							UndoManager.Instance.Add(new UnlockAction(component.InstanceId));
							UnlockComponent(component.InstanceId);
							if (alternativeComponent == null)
							{
								component.ShowBoundingBox(selectionBehaviour.CurrentHighlightMaterial);
							}
							else
							{
								alternativeComponent.ComponentInstance.ShowBoundingBox(selectionBehaviour
									.CurrentHighlightMaterial);
							}

							ApplicationManager.Instance.PointerTooltip.ShowTooltip(component.CADFile.Name);
							if (ApplicationManager.Instance.UndoActionListener != null)
							{
								ApplicationManager.Instance.UndoActionListener.Unlock(component.InstanceId);
							}
						}
					}
				}
			}
		}

		private void ComponentManipulationAnalysisPartSelect()
		{
			if (_gazeManager.IsOnUI)
				return;

			var focused = _gazeManager.FocusedObject;
			if (focused != null)
			{
				// Part selection ignores scenery with a warning and passes loaded components to
				// the analysis manager.
				if (focused.GetComponentInParent<SceneryAssembly>() != null)
				{
					Debug.LogWarning("CMA Part Select Mode Selected Scenery - not doing anything");
				}
				else
				{
					var component = focused.GetComponentInParent<ComponentInstance>();
					if (component != null)
					{
						ComponentManipulationAnalysisManager.Instance.ComponentPartSelected(component);
					}
				}
			}
		}

		private void OrthogonalAnimationPartSelect()
		{
			if (_gazeManager.IsOnUI)
				return;

			var focused = _gazeManager.FocusedObject;
			if (focused != null)
			{
				// Applies the same rules, but for the orthogonal animation manager.
				if (focused.GetComponentInParent<SceneryAssembly>() != null)
				{
					Debug.LogWarning("Orthogonal Move Animation Select Mode Selected Scenery - not doing anything");
				}
				else
				{
					var component = focused.GetComponentInParent<ComponentInstance>();
					if (component != null)
					{
						OrthogonalAnimationManager.Instance.ComponentPartSelected(component);
					}
				}
			}
		}

		private void DisplayLockedComponents(bool boundsVisible)
		{
			// Only Locked non-scenery components change. A component with a swap reference is
			// skipped when its OriginalComponentModel reports it is not currently swapped, or,
			// when it has none, when its AlternativeComponentModel is not currently visible.
			foreach (var component in _compManager.GetComponentInstances())
			{
				if (!component.GetComponentInParent<SceneryAssembly>())
				{
					if (component.IsSwapComponentReferencePresent)
					{
						if (component.OriginalComponentModel != null)
						{
							if (!component.OriginalComponentModel.IsCurrentlySwapped)
							{
								continue;
							}
						}
						else if(!component.AlternativeComponentModel.IsCurrentlyVisible)
						{
							continue;
						}
					}

					if (_compManager.GetLayoutData(component.gameObject).Type == LayoutComponent.ComponentType.Locked)
					{
						if (boundsVisible)
						{
							component.ShowBoundingBox(boxLockedMaterial);
						}
						else
						{
							component.HideBoundingBox();
						}
					}
				}
			}

			_lockedComponentsVisible = boundsVisible;
		}

		private void UndoRedo(bool isOn)
		{
			// Binds Undo to the hide button, Redo to the show button and UndoAll to the show-all
			// button.
			if (isOn)
			{
				BaseGestureManager.Instance.HideButtonPressed += Undo;
				BaseGestureManager.Instance.ShowButtonPressed += Redo;
				BaseGestureManager.Instance.ShowAllButtonPressed += UndoAll;
			}
			else
			{
				BaseGestureManager.Instance.HideButtonPressed -= Undo;
				BaseGestureManager.Instance.ShowButtonPressed -= Redo;
				BaseGestureManager.Instance.ShowAllButtonPressed -= UndoAll;
			}
		}

		// Unity Methods
		private void OnDestroy()
		{
			Instance = null;
			// Leaves the current mode, so that mode's behaviour is switched off.
			SetInteractionMode(_activeInteraction, false);
			_layoutMenuManager.ComponentVM.ExitScene -= CloseSelection;
			_layoutMenuManager.ComponentVM.ModelSelected -= LoadSelectedComponent;
			// Undo gestures are unbound if they are bound. Otherwise hide/show holds those buttons
			// and is switched off.
			if (_undoActive)
			{
				BaseGestureManager.Instance.HideButtonPressed -= Undo;
				BaseGestureManager.Instance.ShowButtonPressed -= Redo;
				BaseGestureManager.Instance.ShowAllButtonPressed -= UndoAll;
			}
			else if (MultiUserManager.Instance != null)
			{
				MultiUserManager.Instance.SetHideShow(false);
			}
			else
			{
				VRStart.Instance.SetHideShow(false);
			}

			UndoManager.Instance.Deactivate();
			_checklistsManager.Deactivate();

			// Clears application callbacks, including the ShowClosePrompt handler set in Start.
			ApplicationManager.Instance.OnChooseModel = null;
			ApplicationManager.Instance.OnSelectMeshNode = null;
			ApplicationManager.Instance.OnAttachMeshNode = null;
			ApplicationManager.Instance.OnStickyNoteMeshNode = null;
			ApplicationManager.Instance.OnGazeEnterMeshNode = null;

			if (_actionListener != null)
			{
				// Detaches from the listener, so later requests no longer reach this object.
				_actionListener.SetActionHandler(null);
			}

			if (BaseAnimationManager.Instance != null)
			{
				BaseAnimationManager.Instance.ClearAnimationPanels();
			}

			if (PMIManager.Instance != null)
			{
				PMIManager.Instance.ClearPMIPanels();
			}

			if (PathAnalysisManager.Instance != null)
			{
				PathAnalysisManager.Instance.Deactivate();
			}

			// Restores the measurement and ruler scale that table view may have changed.
			_measurementBehaviour.transform.localScale = Vector3.one;
			RulerDisplayManager.Instance.SetGlobalScale(1.0f);
		}

		private void Awake()
		{
			Instance = this;
			
			_layoutMenuManager.Initialise();
			// EnsureInstance runs before Initialise for the path analysis manager and _cmaManager.
			_pathAnalysisManager.EnsureInstance();
			_cmaManager.EnsureInstance();
			_pathAnalysisManager.Initialise();
			_cmaManager.Initialise();
			_orthogAnimManager.Initialise();

			// Registers as handler and watches the layout load only when a listener exists.
			_actionListener = ApplicationManager.Instance.LayoutActionListener;
			if (_actionListener != null)
			{
				_actionListener.SetActionHandler(this);
				StartCoroutine(MonitorLayoutLoad());
			}
		}

		private IEnumerator Start()
		{
			// These singletons are fetched here rather than in Awake, after every object's Awake
			// has run.
			_gazeManager = BaseGazeManager.Instance;
			_gestureManager = BaseGestureManager.Instance;
			_compManager = BaseComponentManager.Instance;
			_measurementBehaviour = MeasurementBehaviour.Instance;
			_manipulationManager = ManipulationManager.Instance;
			_checklistsManager = ChecklistsManager.Instance;
			_toolManager = ToolManager.Instance;
			_copyPasteManager = CopyPasteManager.Instance;

			_layoutMenuManager.ComponentVM.ExitScene += CloseSelection;
			_layoutMenuManager.ComponentVM.ModelSelected += LoadSelectedComponent;
			BaseGestureManager.Instance.HideButtonPressed += Undo;
			BaseGestureManager.Instance.ShowButtonPressed += Redo;
			BaseGestureManager.Instance.ShowAllButtonPressed += UndoAll;
			UndoManager.Instance.Activate();

			// Leaving the layout is routed through ShowClosePrompt. The initial save state ignores
			// table view and network role, which SetTableView adds later.
			ApplicationManager.Instance.OnChooseModel = ShowClosePrompt;
			MenuRowLayoutManage.Instance.SetSaveState(WebClientManager.Instance.IsSignedIn &&
			                                          !ProductionLayoutManager.Instance.IsAuthoring);
			_layoutMenuManager.SetMeasureUnitsToggle(ProductionLayoutConfiguration.DimensionUnits ==
			                                         ProductionLayoutConfiguration.UnitType.Inches);

			// When authoring, this coroutine waits for the layout to load and then turns grab mode
			// on for a presenter.
			if (ProductionLayoutManager.Instance.IsAuthoring)
			{
				yield return new WaitUntil(() => ProductionLayoutManager.Instance.HasLayoutLoaded);
				if (BaseNetworkClientMain.Instance != null && BaseNetworkClientMain.Instance.IsPresenter)
					_layoutMenuManager.SetGrabModeToggle(true);

			}

			// Assigned only after any authoring wait has finished.
			_sectionBoxUpdater = ManipulationManager.Instance.SectionBoxUpdater;
		}
	}
}
