/*
 * Loads a saved factory layout or design review into the scene, and also loads, saves and resets
 * the components placed in it. Start decides between authoring and loading a layout file, then
 * MonitorLoaded waits for the background loader, wraps and offsets the base scenery model,
 * repositions its disassembled parts and hands the saved components to PlaceComponents. Every CAD
 * load request, whether from the public Load methods, PlaceComponents or an undo-all reset,
 * becomes a LoadData entry in the shared _loadQueue. LoadComponent drains that queue into async
 * loads whose continuations return through MainThreadDispatcher to ProcessLoadResult and
 * ProcessSuccessfulLoad. Saves go through the save experience manager, and SaveCompleted records
 * the returned name and id. PlaceComponents installs ResetToInitialComponentStates as the undo-all
 * action, which compares the current components with the recorded initial states and removes,
 * re-adds or moves them to match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tallafen.Guides;
using Tallafen.Guides.UI;
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using MeshLineRenderer; using DalriRa;
using TS_Ungroup;
using SELVOTIA;
using Comments;
using Solrelia.Alignment;
using Solrelia.Minimap;
using Solrelia.PathAnalysis;
using Solrelia.PointClouds;
using Solrelia.Waypoints;
using Solrelia.SwapMaterial;
using Solrelia.SwapComponent;
using UnityEngine;
using XR;
using XR.Animation;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.QuadTree;
using XR.RoomTransition;
using XR.Utility;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Scene-level layout controller. Awake publishes it through the static Instance, Start reads
    /// ExperienceData and begins loading, and OnDestroy clears Instance only when it still refers
    /// to this object, so a newer manager's registration is kept.
    /// </summary>
    public class ProductionLayoutManager : MonoBehaviour
    {
        /// <summary>
        /// Awake attaches this panel to the top-centre UI, and OnDestroy destroys it.
        /// </summary>
        [SerializeField]
        private GameObject _unlockPromptQuestionPanel;
        
        /// <summary>
        /// Used by LoadMissingModel only for movable components. Scenery placeholders, or a missing
        /// prefab, fall back to an empty GameObject.
        /// </summary>
        [SerializeField]
        private GameObject _missingComponentPrefab;

        public static string XML_FILENAME_FACTORY_LAYOUT = "layout.xml";
        public static string XML_FILENAME_DESIGN_REVIEW = "review.xml";

            #region MEMBER_FIELDS

        /// <summary>
        /// Pending loads shared by LoadModel, LoadUngroupSubModel, PlaceComponents and
        /// ComponentsToAdd. LoadComponent drains it, and CancelLoad may filter entries out of it.
        /// </summary>
        private readonly Queue<LoadData> _loadQueue = new Queue<LoadData>();
        /// <summary>
        /// Continuation tasks created by LoadComponent. PlaceComponents waits for all of them and
        /// then clears the list. Loads queued from other callers also add to it.
        /// </summary>
        private readonly List<Task> _loadTasks = new List<Task>();
        /// <summary>
        /// Instance id of the load most recently dequeued by LoadComponent, or -1 once
        /// ProcessLoadResult has run. CancelLoad compares against it to decide between cancelling
        /// the active load and filtering the queue.
        /// </summary>
        private int _loadInstanceId = -1;
        /// <summary>
        /// Index into a CAD file's Experiences list that selects the ungroup structure, with -1
        /// meaning none. LoadModel and LoadUngroupSubModel reset it, scenery loads recompute it,
        /// and LoadUngroupExperience and UngroupBehaviour read it.
        /// </summary>
        private int _ungroupTallafenIndex = -1;
        
        
        /// <summary>
        /// Copied from the showUI argument of the save methods. SaveCompleted reads it to decide
        /// whether to show the success message.
        /// </summary>
        private bool _showSaveCompletedUI = true;

        /// <summary>
        /// Base model file captured in MonitorLoaded. UpdateCurrentCADFile refreshes it in the
        /// cache after each save.
        /// </summary>
        private CADFile _baseModelCADFile;

        /// <summary>
        /// Main camera transform, cached in Start. The placement maths in LoadMissingModel,
        /// LoadPosedModel, LoadPointCloud and ProcessSuccessfulLoad reads it, so those calls rely
        /// on Start having run.
        /// </summary>
        private Transform _camera;

        /// <summary>
        /// True from the start of LoadComponent until its finally block. Every enqueuing caller
        /// starts a new drain coroutine only when this is false.
        /// </summary>
        private bool _isProcessingLoad;

        /// <summary>
        /// Parsed layout file, including components, disassembled parts, path analysis and tool
        /// lines. It is null in authoring mode.
        /// </summary>
        private LoadProductionLayoutFile _layoutsLoader;
        /// <summary>
        /// Background loader polled by MonitorLoaded. The finally block in MonitorLoaded clears it.
        /// </summary>
        private ExperienceFileLoaded _loader;

        /// <summary>
        /// Menu view models for progress, error and message panels, set in Start and used
        /// throughout loading and saving.
        /// </summary>
        private InteractionMenuLayoutManager _layoutMenuManager;

        private bool _saveAsNewLayout;

        /// <summary>
        /// Ungroup loading state. LoadUngroupExperience sets these four fields together before
        /// starting MonitorUngroupLoad, which reads them when the load finishes.
        /// </summary>
        private ExperienceFileLoaded _ungroupTallafenFileLoader;
        private LoadUngroupFile _loadUngroupFile;
        private Transform _currentUngroupModel;
        private CADFile _currentUngroupCADFile;

        /// <summary>
        /// Set in Start when the experience type is a design review. It selects the "Design Review"
        /// wording in error and save messages.
        /// </summary>
        private bool _designReview;

        private SaveExperienceManager _saveExperienceManager;

        /// <summary>
        /// Multicast callback built by the save methods: the caller's action, followed by
        /// UpdateCurrentCADFile.
        /// </summary>
        private Action _onSaveComplete;

        /// <summary>
        /// Set by StoreLayoutSavedInfo when the stored layout name changes. While it is set, loads
        /// mark saved components as New and call SetSaveAsNewComponentStatus when they finish.
        /// </summary>
        private bool _saveAsNewDuringLoad;
            
            #endregion MEMBER_FIELDS

            #region PROPERTIES

        
        /// <summary>
        /// UnloadProductionLayout invokes this before the caller's completion callback.
        /// </summary>
        public Action LayoutUnloadAction;

        /// <summary>
        /// Replaced by StoreLayoutSavedInfo. MonitorLoaded overwrites its ExperienceName with the
        /// loaded experience's name.
        /// </summary>
        public XRServer.LayoutSaveInfo LastLayoutSaveInfo;

        public static ProductionLayoutManager Instance { get; private set; }
        /// <summary>
        /// Set in MonitorLoaded's finally block. That block also runs when the load was cancelled,
        /// but not when the loader reported an error, because that path returns before the try.
        /// </summary>
        public bool HasLayoutLoaded           { get; private set; }
        /// <summary>
        /// True when Start finds no ExperienceData.Experience. In that case no layout file is read,
        /// and the current AssemblyManager model is used as the scene.
        /// </summary>
        public bool IsAuthoring               { get; private set; }
        public bool IsPanoramic               { get; private set; }
        
        public bool IsLoading => _isProcessingLoad;
        
        /// <summary>
        /// Lossy x scale of the base model root, computed in MonitorLoaded. It keeps its default of
        /// 0 in authoring mode.
        /// </summary>
        public float LayoutScale { get; private set; }
        
        /// <summary>
        /// Raised with the instance id near the end of ProcessSuccessfulLoad, after placement and
        /// the guide hand-off, but before ungroup loading and the onCompleted callback.
        /// </summary>
        public Action<int> ComponentLoaded;

        public bool IsDesignReview => _designReview;

        /// <summary>
        /// Root of the loaded base experience model after it has been reparented under its wrapper.
        /// Only set in the non-authoring path.
        /// </summary>
        public Transform RootModel { get; private set; }

        /// <summary>
        /// Reads through _layoutsLoader, so this is only usable when a layout file was loaded, not
        /// in authoring mode.
        /// </summary>
        public LayoutSourceType LayoutSource => _layoutsLoader.ProductionLayout.GetLayoutSourceType;

        #endregion PROPERTIES

            #region PUBLIC_METHODS

        /// <summary>
        /// If the id belongs to the most recently dequeued load, the running load is cancelled
        /// through BaseLoadManager. Otherwise the entry is only dropped from the pending queue.
        /// </summary>
        public void CancelLoad(int instanceId)
        {
            if(_loadInstanceId == instanceId)
            {
                BaseLoadManager.Instance.CancelLoad();
            }
            else  // Just remove the load from the queue
            {
                // Copies every queued entry whose id differs into a fixed-size array, keeping
                // queue order. For example, a queue of ids 4, 7, 9, 11 cancelled with 9 yields 4,
                // 7, 11 and count 3.
                int queueLength = _loadQueue.Count;
                var itemArray = new LoadData[queueLength];
                int count = 0;
                foreach(var loadData in _loadQueue)
                {
                    if(loadData.instanceId != instanceId)
                    {
                        itemArray[count++] = loadData;
                    }
                }
                
                // A count below the original length means at least one entry matched. With no
                // match the queue is left untouched.
                if(count < queueLength)
                {
                    _loadQueue.Clear();
                    // Rebuilds the queue from the first queueLength - 1 array slots. In the
                    // example above this re-enqueues 4, 7 and 11 in their original order.
                    for(count = 0; count < queueLength - 1; count++)
                    {
                        _loadQueue.Enqueue(itemArray[count]);
                    }
                }
            }
        }
        /// <summary>
        /// Queues a CAD model load and makes sure a drain coroutine is running. Gestures stay off
        /// until LoadComponent's finally block turns them back on.
        /// </summary>
        public void LoadModel(CADFile file, int instanceId, bool isComponent, bool isOwner, Action<Transform> onCompleted, List<Guid> additiveExperiences, int[] guideRefs= null)
        {
            _ungroupTallafenIndex = -1;
            
            // When ungroup structures are enabled and this file has an ungroup experience, the
            // ungroup manager is put into its processing state before loading starts.
            if (PreferenceManager.Instance.EnableUngroupStructure)
            {
                _ungroupTallafenIndex = file.GetUngroupIndexForCADFile();
                if (_ungroupTallafenIndex > -1)
                {
                    UngroupManager.Instance.SetIsProcessingState(true);
                }
            }
            
            BaseGestureManager.Instance.SetActive(false);
            _loadQueue.Enqueue(new LoadData()
               { file = file, instanceId = instanceId, isComponent = isComponent, isOwner = isOwner, onCompleted = onCompleted, isUngroupLoad = false, additiveExperiences = additiveExperiences, guideRefs = guideRefs });

            // LoadComponent dequeues the whole queue in one pass, so a new coroutine is only
            // needed when none is active. It is started through MainThreadDispatcher rather than
            // directly.
            if(!_isProcessingLoad)
                MainThreadDispatcher.Instance.Call(() => StartCoroutine(LoadComponent()));
        }
        /// <summary>
        /// Queues a load of an ungroup sub-model identified only by folder and file name. The stub
        /// CADFile carries nothing else, and isUngroupLoad routes it to ManageUngroupAsync instead
        /// of ManageAsync.
        /// </summary>
        public void LoadUngroupSubModel(string binFileFolder, string binFileName, int instanceId, Action<Transform> onLoadCompleteAction)
        {
            _ungroupTallafenIndex = -1;
            var file = new CADFile();
            file.Name = binFileName;
            file.Folder = binFileFolder;
            bool isOwner = true;
            // In a collaborative session only the presenter owns the result. Without a
            // MultiUserManager the local user is the owner.
            if (MultiUserManager.Instance != null && !MultiUserManager.Instance.IsPresenter)
            {
                isOwner = false;
            }

            _loadQueue.Enqueue(new LoadData()
                { file = file, instanceId = instanceId, onCompleted = onLoadCompleteAction, isUngroupLoad = true, isOwner = isOwner });
            if(!_isProcessingLoad)
                StartCoroutine(LoadComponent());
        }
        /// <summary>
        /// Builds and registers a placeholder object for a file that could not be loaded, so the
        /// layout still has an entry for this instance id. The completion callback runs
        /// synchronously.
        /// </summary>
        public void LoadMissingModel(CADFile file, int instanceId, bool isComponent, bool isOwner, Action<Transform> onCompleted)
        {
            GameObject missingObj;
            
            if(isComponent && _missingComponentPrefab != null)
                missingObj = Instantiate(_missingComponentPrefab);
            else
                missingObj = new GameObject();
            
            ComponentInstance tempInstance;
            Vector3 newPos;
            
            // Scenery placeholder: sits at the origin with the file's axis rotation and is
            // registered as a fixed assembly under the given instance id.
            if(isComponent == false)
            {
                missingObj.transform.position = Vector3.zero;
                missingObj.transform.rotation = file.AxisRotation;
                missingObj.transform.name = file.Name;
                
                BaseComponentManager.Instance.AddFixedAssembly(file, instanceId, missingObj, true);
                
                // The presenter gives the placeholder's first child a component instance and
                // instance id, then pushes its transform. That only happens when the child exists,
                // for example when the prefab supplied one.
                if(MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
                {
                    var missingTrans = missingObj.transform;
                    if(missingTrans.childCount > 0)
                    {
                        tempInstance = ComponentInstance.EnsureComponentInstance(missingTrans.GetChild(0).gameObject, missingTrans);
                        tempInstance.AssignInstanceId();
                        tempInstance.UpdateTransform();
                    }
                }
            }
            else
            {
                // Owners and non-owners both get a position at the camera's x and z and at height
                // -10.
                if(isOwner)
                {
                    newPos = new Vector3(_camera.position.x, -10, _camera.position.z);
                }
                else
                {
                    newPos = new Vector3(_camera.position.x, -10, _camera.position.z);
                }

                // Registered as a new movable component. The orientation is derived from the
                // file's axis rotation, and the GUID is the file id.
                BaseComponentManager.Instance.Add(missingObj, file, new LayoutComponent
                {
                    Name           = file.Name,
                    Type           = LayoutComponent.ComponentType.Movable,
                    Status         = LayoutComponent.ComponentStatus.New,
                    Position       = newPos.ToFullString(),
                    Orientation    = file.AxisRotation.eulerAngles.ToMatrix(),
                    Station        = string.Empty,
                    GUID           = file.Id
                }, instanceId, isOwner);
            }

            onCompleted?.Invoke(missingObj.transform);
        }
        /// <summary>
        /// Instantiates a poseable model for a freshly added component. It is placed two units
        /// along the gaze direction from the camera, so with the camera at (0, 1.6, 0) looking
        /// along +z it lands at (0, 1.6, 2).
        /// </summary>
        public void LoadPosedModel(CADFile file, int instanceId, bool isOwner, Action<Transform> onCompleted)
        {
            var model = Instantiate(file.PosedModelObject);
            Vector3 newPos;
            
            newPos = new Vector3(_camera.position.x, _camera.position.y, _camera.position.z);
            newPos += BaseGazeManager.Instance.GazeDirection * 2;

            BaseComponentManager.Instance.Add(model, file, new LayoutComponentPoseable
            {
                Name        = file.Name,
                Type        = LayoutComponent.ComponentType.Movable,
                Status      = LayoutComponent.ComponentStatus.New,
                Position    = newPos.ToFullString(),
                Orientation = (file.AxisRotation.eulerAngles).ToMatrix(),
                Station     = string.Empty,
                GUID        = file.Id,
                PoseableType = PoseableType.Solrelia,
                Pose        = string.Empty
            }, instanceId, isOwner);

            // New poseables always start in pose 0.
            PosedModelLoadComplete(model, 0, onCompleted);
        }
        /// <summary>
        /// Restores a poseable from saved layout data. The saved Pose string is parsed as the
        /// initial pose, and a non-numeric or empty string leaves it at 0 because TryParse writes 0
        /// on failure.
        /// </summary>
        public void LoadPosedModel(CADFile file, LayoutComponentPoseable poseable, int instanceId, bool isOwner, Action<Transform> onCompleted)
        {
            var model = Instantiate(file.PosedModelObject);
            BaseComponentManager.Instance.Add(model, file, poseable, instanceId, isOwner);
            int initialPose = 0;
            int.TryParse(poseable.Pose, out initialPose);
            PosedModelLoadComplete(model, initialPose, onCompleted);
        }
        /// <summary>
        /// Starts streaming a point cloud that keeps one point in every readOneInEvery. It is
        /// registered as a locked component at the camera position, with the owner flag passed as
        /// false.
        /// </summary>
        public void LoadPointCloud(CADFile file, int instanceId, uint readOneInEvery)
        {
            PointCloudManager.Instance.PointCloudReadManager.SetFile(file, readOneInEvery);
            var model = PointCloudManager.Instance.PointCloudReadManager.StartRead();

            LayoutComponentPointCloud layoutComponent = new LayoutComponentPointCloud
            {
                Name        = file.Name,
                Type        = LayoutComponent.ComponentType.Locked,
                Status      = LayoutComponent.ComponentStatus.New,
                Position    = new Vector3(_camera.position.x, _camera.position.y, _camera.position.z).ToFullString(),
                Orientation = (file.AxisRotation.eulerAngles).ToMatrix(),
                Station     = string.Empty,
                GUID        = file.Id,
                ReadOneInEveryX = readOneInEvery
            };
            
            BaseComponentManager.Instance.Add(model, file, layoutComponent, instanceId, false);
        }
        /// <summary>
        /// Restores a point cloud from its saved component, reusing the saved sampling rate and the
        /// saved component data unchanged.
        /// </summary>
        public void LoadPointCloud(CADFile pointCloud, int instanceId, LayoutComponentPointCloud layoutComponent)
        {
            PointCloudManager.Instance.PointCloudReadManager.SetFile(pointCloud, layoutComponent.ReadOneInEveryX);
            var model = PointCloudManager.Instance.PointCloudReadManager.StartRead();

            
            BaseComponentManager.Instance.Add(model, pointCloud, layoutComponent, instanceId, false);
        }
        /// <summary>
        /// Runs the licence check, project open and progress reporting as a coroutine. Nothing in
        /// it blocks the caller.
        /// </summary>
        public void LoadCaldedorProject(CADFile file)
        {
            StartCoroutine(MonitorOpenCaldedorProject(file));
        }
        public void SaveCurrentExperience(Action onComplete, bool showUI = true)
        {
            // When saving, we need to update the local model information, so the
            // ExperienceData has the correct filenames when future saves happen, and for display
            // of the underlying model by name in the model list.

            _onSaveComplete = onComplete;
            // Multicast delegates run in order, so the caller's callback runs first and then
            // UpdateCurrentCADFile. A null onComplete leaves UpdateCurrentCADFile as the only
            // handler.
            _onSaveComplete += UpdateCurrentCADFile;
            _showSaveCompletedUI = showUI;

            // Leaves component manipulation analysis mode before the save starts.
            ExitComponentManipulationAnalysis();

            // SaveCompleted receives the server response, while the _onSaveComplete chain is
            // handed to the save manager separately.
            _saveExperienceManager.SaveCurrentExperience(_onSaveComplete, false, string.Empty, SaveCompleted, showUI);
        }
        /// <summary>
        /// Only opens the custom name panel. The save itself starts in SaveAsNewCustomNameSupplied
        /// once a name is supplied, and onCancel is passed through to the panel.
        /// </summary>
        public void SaveAsNewExperience(Action onComplete, bool showUI = true, bool forceSave = false, Action onCancel = null)
        {
            _onSaveComplete = onComplete;
            _onSaveComplete += UpdateCurrentCADFile;
            _showSaveCompletedUI = showUI;

            InteractionMenuLayoutManager.Instance.LayoutSaveCustomNamePanel.Show(SaveAsNewCustomNameSupplied, forceSave, onCancel);
        }
        /// <summary>
        /// Only notifies subscribers and then the caller. Scene objects are not touched here.
        /// </summary>
        public void UnloadProductionLayout(Action onComplete)
        {
            LayoutUnloadAction?.Invoke();
            onComplete?.Invoke();
        }
            #endregion PUBLIC_METHODS

            #region COROUTINES
        /// <summary>
        /// Finishes a poseable instantiation. The first child of the instantiated object is the
        /// model that gets alignment surfaces, and the PoseController is initialised with the
        /// requested pose, or an error is logged when none exists.
        /// </summary>
        private void PosedModelLoadComplete(GameObject posedModel, int initialPose, Action<Transform> onCompleted)
        {
            var model = posedModel.transform.GetChild(0).gameObject;
            model.AddComponent<AlignableObject>().GenerateAlignmentSurfaces(model);
            var poseController = posedModel.GetComponentInChildren<PoseController>();
            if (poseController != null)
            {
                poseController.Initialise(initialPose);
            }
            else
            {
                Debug.LogError("Couldn't find PoseController on newly instantiated Unity Poseable with name " + posedModel.name);
            }
            
            // In transition mode the quad tree system is initialised from the model's renderer
            // bounds, and the stabiliser is reset to the model's local origin.
            if(ApplicationManager.Instance.IsTransitionMode)
            {
                var renderer = posedModel.GetComponentInChildren<MeshNodeViewModel>();
                var rBounds = renderer.RendererBounds;                  
                TransitionManager.Instance.Initialise(rBounds, posedModel.gameObject, false);
                var stab = posedModel.GetComponentInChildren<QuadTreeStabilizer>().transform;
                stab.localPosition = new Vector3(0,0,0);
            }

            onCompleted?.Invoke(posedModel.transform);
            // The minimap is re-rendered immediately so the new model appears on it.
            MinimapManager.Instance.UpdateMapRender();
        }
        
        /// <summary>
        /// Callback from the name panel. An empty name ends the save silently, without invoking
        /// _onSaveComplete or SaveCompleted.
        /// </summary>
        private void SaveAsNewCustomNameSupplied(string saveAsCustomName)
        {
            if (string.IsNullOrEmpty(saveAsCustomName))
            {
                return;
            }
            
            ExitComponentManipulationAnalysis();
            _saveExperienceManager.SaveAsNewExperience(_onSaveComplete, true, saveAsCustomName,
                SaveCompleted, _showSaveCompletedUI);
        }
        
        /// <summary>
        /// Runs as the last handler in _onSaveComplete after each save finishes.
        /// </summary>
        private void UpdateCurrentCADFile()
        {
            if (_baseModelCADFile != null)
            {
                // Reset the local cache for the base model so we can drop the base old model from cache if so needed
                Managers.Get<FileCacheManager>().RequestCADModel(_baseModelCADFile.Id, DateTime.Now, null);
                
                // Set the read only header accordingly if the Loaded Base Model, has been changed to an older version
                InteractionMenuManager.Instance.SelectModelViewModel.UpdateIndividualCADFile(_baseModelCADFile.Id);
            }
            else
            {
                Debug.LogError("No Base Model CAD File information saved");
            }
        }

        /// <summary>
        /// Resolves an external component id of the form "instance:name". For example, "12:Bolt"
        /// parses 12 and returns the mesh node for instance 12, logging a warning if that node's
        /// InstanceName is not exactly "12:Bolt".
        /// </summary>
        private MeshNodeViewModel FindLayoutComponent(string id)
        {
            MeshNodeViewModel mesh = null;
            int foundInstanceId = -1;
            int index = string.IsNullOrEmpty(id) ? -1 : id.IndexOf(':');
            // A null or empty id, one without a colon, or one with a non-numeric prefix falls back
            // to the first mesh node under the scenery assembly for instance 0.
            if(index < 0 || !int.TryParse(id.Substring(0, index), out foundInstanceId))
            {
                var scenery = BaseComponentManager.Instance.GetSceneryForInstance(0);
                if(scenery != null)
                {
                    mesh = scenery.GetComponentInChildren<MeshNodeViewModel>();
                }
            }
            else
            {
                // A parsed negative instance id returns null.
                if(foundInstanceId >= 0)
                {
                    mesh = BaseComponentManager.Instance.GetMeshNodeForInstance(foundInstanceId);
                    if(mesh != null && mesh.InstanceName != id)
                    {
                        Debug.LogWarningFormat("Node names don't match {0} != {1}", mesh.InstanceName, id);
                    }
                }
            }
            
            return mesh;
        }
        
        /// <summary>
        /// Drains the load queue. Each entry becomes an async load whose continuation hands the
        /// result back to the main thread. The loop itself never yields, so every queued entry is
        /// started in the same frame.
        /// </summary>
        private IEnumerator LoadComponent()
        {
            try
            {
                _isProcessingLoad = true;
                while(_loadQueue.Count > 0)
                {
                    // Records the id before starting the task so CancelLoad can target this load.
                    // After the loop it holds the last dequeued id.
                    var data = _loadQueue.Dequeue();
                    _loadInstanceId = data.instanceId;
                    Task task;
                    if(data.isUngroupLoad)
                    {
                        // ContinueWith runs whether the load succeeded, faulted or was cancelled,
                        // so ProcessLoadResult sees every outcome. The data struct is captured by
                        // value for that continuation.
                        task = BaseLoadManager.Instance.ManageUngroupAsync(data.file.Folder, data.file.Name ).ContinueWith(t =>
                        {
                            MainThreadDispatcher.Instance.Call(() =>
                            {
                                ProcessLoadResult(t, data);
                            });
                        });
                    }
                    else
                    {
                        task = BaseLoadManager.Instance.ManageAsync(data.file, true).ContinueWith(t =>
                        {
                            MainThreadDispatcher.Instance.Call(() =>
                            {
                                ProcessLoadResult(t, data);
                            });
                        });
                    }
                    
                    // The stored task is the continuation. It completes once the dispatcher call
                    // has been made.
                    _loadTasks.Add(task);
                }
                
                
                // For table-top transition mode, a frame is allowed to pass before quad trees are
                // disabled.
                if(LayoutBehaviour.Instance.IsTableTop && ApplicationManager.Instance.IsTransitionMode)
                {
                    // Wait a frame to allow for assemblies to create meshes
                    yield return null;
                    // Disable Quad Trees after all meshes are created
                    TransitionManager.Instance.DisableQuadTrees();
                }
            }
            finally
            {
                // These steps run once all loads have been started, not when they finish.
                if (_saveAsNewDuringLoad)
                {
                    BaseComponentManager.Instance.SetSaveAsNewComponentStatus();
                }
                BaseGestureManager.Instance.SetActive(true);
                _isProcessingLoad = false;
                // Schedules a minimap refresh after a delay of 1, giving the started loads time to
                // add their meshes.
                MinimapManager.Instance.UpdateMapRenderAfterTime(1);
                if (BaseCommentsManager.Instance != null)
                {
                    BaseCommentsManager.Instance.LateUserJoinSetHighlight();
                }
            }
        }

        /// <summary>
        /// Runs on the main thread for each finished load. Success requires both a successfully
        /// completed task and a result without IsError.
        /// </summary>
        private void ProcessLoadResult(Task<LoadManagerResult> loadTask, LoadData data)
        {
            _loadInstanceId = -1;
            if(loadTask.IsCompletedSuccessfully && !loadTask.Result.IsError)
            {
                Debug.Log("[Layout] Successfully loaded: " + data.file.Name);
                StartCoroutine(ProcessSuccessfulLoad(loadTask.Result, data));
            }
            else
            {
                Debug.Log("[Layout] Failed to load file: " + data.file.Name);
                // If the local user requested the load, other participants are told to remove the
                // component.
                if(data.isOwner)
                {
                    var ala = ApplicationManager.Instance.LayoutActionListener;
                    ala?.ComponentRemove(data.instanceId, data.isComponent);
                }

                // Separates a load that returned an error message from a faulted or cancelled
                // task. Only the former shows its message in the guides error panel.
                if(loadTask.IsCompletedSuccessfully && loadTask.Result.IsError)
                {
                    Debug.LogError("[Layout] Failed to load file: " + loadTask.Result.Error);
                    if(GuidesManager.Instance != null)
                    {
                        GuidesUI.StepPanel.ShowErrorPanel("Error:", loadTask.Result.Error);
                    }
                }
                else
                {
                    Debug.LogError("[Layout] Failed to load file");
                }

                // Failed loads still complete with a null transform, so callers must handle null.
                data.onCompleted?.Invoke(null);
            }
        }
        
        /// <summary>
        /// Places a loaded model either as fixed scenery or as a movable component, then wires up
        /// animations, PMI, guides, ungroup data and multi-user tracking before invoking the
        /// caller's callback.
        /// </summary>
        private IEnumerator ProcessSuccessfulLoad(LoadManagerResult loadResult, LoadData data)
        {
            Transform centredRoot = loadResult.CentredRoot;
            MeshNodeViewModel rootNode = centredRoot.GetComponent<MeshNodeViewModel>();
            Bounds rendererBounds = rootNode.RendererBounds;
            
            // Applies model layers to the whole container.
            BaseLoadManager.Instance.SetModelLayers(loadResult.ModelContainer);

            // In transition mode the quad trees are initialised from the renderer bounds. After
            // two end-of-frame waits they are disabled, and the stabiliser's local position is
            // divided by its x scale, so (0, 4, 0) at scale 2 becomes (0, 2, 0).
            if(ApplicationManager.Instance.IsTransitionMode)
            {
                TransitionManager.Instance.Initialise(rendererBounds, centredRoot.gameObject);

                // Cache transform for local height manipulation on stabiliser
                var holder = centredRoot.GetComponentInChildren<QuadTreeStabilizer>().transform;

                yield return new WaitForEndOfFrame();
                TransitionManager.Instance.DisableQuadTrees();
                yield return new WaitForEndOfFrame();

                holder.localPosition /= holder.localScale.x;
            }


            // Stores the load's unit scale on the file. The disassembled part placement below
            // reads it later through the scenery assembly's CadFile.
            data.file.UnitScale = loadResult.UnitScale;
            ApplicationManager.Instance.ModelLoaded(loadResult.Diameter);
            // Instance names are prefixed with the instance id. FindLayoutComponent parses ids of
            // the form "instance:...".
            ComponentLoadManager.CreateInstanceNames(data.instanceId.ToString(), loadResult.CentredRoot);
            ComponentLoadManager.CompleteAssemblyCreation(loadResult.Assembly, loadResult.ModelContainer.gameObject, data.instanceId, data.file);
            
            // Slice outputs inherit the scenery decision from their base model file, and anything
            // loaded as a component is never treated as scenery.
            bool isScenery = LibraryManager.Instance.IsSceneryFile(data.file);
            if (data.file.BaseModelCADFile != null)
            {
                isScenery = LibraryManager.Instance.IsSceneryFile(data.file.BaseModelCADFile);
            }
            
            if (isScenery && data.isComponent)
                isScenery = false;

            // When a save-as-new happened during loading, restored components are flagged New so
            // the next save writes them out again.
            if (data.savedLayoutComponent != null)
            {
                if (_saveAsNewDuringLoad)
                {
                    data.savedLayoutComponent.Status = LayoutComponent.ComponentStatus.New;
                }
            }
            
            // Scenery is reset to the origin with the file's axis rotation and registered as a
            // fixed assembly.
            if(isScenery)
            {
                loadResult.CentredRoot.localPosition = Vector3.zero;
                loadResult.CentredRoot.localRotation = Quaternion.identity;
                loadResult.ModelContainer.position = Vector3.zero;
                loadResult.ModelContainer.rotation = data.file.AxisRotation;
                loadResult.ModelContainer.name = data.file.Name;

                if(GuidesManager.Instance == null)
                {
                    BaseComponentManager.Instance.AddFixedAssembly(data.file, data.instanceId, loadResult.ModelContainer.gameObject, true, data.savedLayoutComponent);
                }
                else
                {
                    // With guides active, the saved layout position is only applied when the media
                    // panel's CAD position toggle is on. Otherwise null is passed in its place.
                    if(MediaPanel.Instance != null && MediaPanel.Instance.CADPositionToggle.isOn)
                    {
                        BaseComponentManager.Instance.AddFixedAssembly(data.file, data.instanceId, loadResult.ModelContainer.gameObject, true, data.savedLayoutComponent, data.guideRefs, loadResult.Assembly);
                    }
                    else
                        BaseComponentManager.Instance.AddFixedAssembly(data.file, data.instanceId, loadResult.ModelContainer.gameObject, true, null, data.guideRefs, loadResult.Assembly);

                    GuideModelsManager.Instance.AssemblyLoaded(loadResult.Assembly, loadResult.ModelContainer.gameObject, data.file, data.guideRefs, MediaPanel.Instance.CADPositionToggle.isOn);
                }
                
                // Re-applies the saved positions of parts that were pulled out of this scenery
                // assembly, one part at a time.
                if (data.savedLayoutComponent != null && data.savedLayoutComponent.DisassembledSceneryParts != null && data.savedLayoutComponent.DisassembledSceneryParts.Count > 0)
                {
                    SceneryAssembly sceneryAssembly = BaseComponentManager.Instance.GetSceneryForInstance(data.instanceId);

                    for (int i = 0; i < data.savedLayoutComponent.DisassembledSceneryParts.Count; i++)
                    {
                        DisassembledSceneryStruct disassembledSceneryStruct = data.savedLayoutComponent.DisassembledSceneryParts[i];

                        string name = disassembledSceneryStruct.Name;
                        int instance = disassembledSceneryStruct.InstanceID;
                        string localPosition = disassembledSceneryStruct.Position;
                        string localOrientation = disassembledSceneryStruct.Orientation;

                        // Waits until the part with this instance id has been added under the
                        // scenery instance before moving it.
                        yield return StartCoroutine(LayoutBehaviour.Instance.MonitorSceneryComponentAdd(data.instanceId, instance, name));

                        Vector3 newPos = localPosition.ToVector3();

                        Vector3 newOrientation = localOrientation.ToEuler();

                        // Saved positions are in file units. A part no longer parented directly to
                        // the scenery assembly is scaled by UnitScale, so (1000, 0, 0) with a
                        // UnitScale of 0.001 becomes (1, 0, 0).
                        if (sceneryAssembly != null)
                        {
                            ComponentInstance disassembledComponentInstance =
                                BaseComponentManager.Instance.GetComponentForInstance(instance);
                            if (disassembledComponentInstance != null &&
                                disassembledComponentInstance.transform.parent != sceneryAssembly.transform)
                            {
                                newPos *= sceneryAssembly.CadFile.UnitScale;
                            }
                        }

                        // The moved position also becomes the part's starting position and
                        // rotation.
                        LayoutBehaviour.Instance.ComponentTransform(instance, newPos, newOrientation, true);
                        var component = BaseComponentManager.Instance.GetComponentForInstance(instance);
                        component.UpdateStartingPositionAndRotation(newPos, newOrientation);
                    }

                    sceneryAssembly = null;
                }
                
                // The presenter registers the scenery's first child as a component instance under
                // the load's instance id and broadcasts its transform.
                if ((MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter) && loadResult.ModelContainer.childCount > 0)
                {
                    ComponentInstance tempInstance = ComponentInstance.EnsureComponentInstance(loadResult.ModelContainer.GetChild(0).gameObject, loadResult.ModelContainer);
                    tempInstance.AssignInstanceId(data.instanceId);
                    tempInstance.UpdateTransform();
                    
                    var iai = ApplicationManager.Instance.LayoutActionListener;
                    if(iai != null)
                    {
                        // Bounds are sent to make sure that other users have the missing component if they join later
                        // These bounds should be in the root transform space
                        iai.MissingComponentBounds(tempInstance.InstanceId, rendererBounds.extents / centredRoot.transform.lossyScale.x);
                    }
                }
            }
            else
            {
                // Non-scenery components are added as movable components.
                Vector3 instantiatePosition;
                if(data.isOwner)
                {                 
                    // The spawn distance grows with model size. A diameter of 100 and a WorldScale
                    // of 1 give (50 + 100) / 150 = 1, so the model appears one unit ahead along
                    // the camera's horizontal forward direction.
                    float generalSize = ((50.0f + loadResult.Diameter) / 150) * BaseComponentManager.Instance.WorldScale;
                    instantiatePosition = _camera.position + new Vector3(_camera.forward.x, 0, _camera.forward.z).normalized * generalSize;
                }
                else
                {
                    // Components loaded for other users start below the camera at height -10.
                    instantiatePosition = new Vector3(_camera.position.x, -10, _camera.position.z);
                }

                // A file with a base model is a slice output, so a new slice record also stores
                // the base model GUID. A saved component, when present, is used as-is instead.
                if (data.file.BaseModelCADFile != null)
                {
                    BaseComponentManager.Instance.Add(loadResult.ModelContainer.gameObject, data.file, data.savedLayoutComponent != null ? data.savedLayoutComponent : new LayoutComponentSliceFile
                    {
                        Name                = data.file.Name,
                        InstanceID          = data.instanceId,
                        Type                = LayoutComponent.ComponentType.Movable,
                        Status              = LayoutComponent.ComponentStatus.New,
                        Position            = instantiatePosition.ToFullString(),
                        Orientation         = data.file.AxisRotation.eulerAngles.ToMatrix(),
                        Station             = string.Empty,
                        GUID                = data.file.Id,
                        AdditiveExperiences = data.additiveExperiences,
                        BaseModelGUID       = data.file.BaseModelCADFile.Id
                    }, data.instanceId, data.isOwner);
                }
                else
                {
                    BaseComponentManager.Instance.Add(loadResult.ModelContainer.gameObject, data.file, data.savedLayoutComponent != null ? data.savedLayoutComponent : new LayoutComponent
                    {
                        Name                = data.file.Name,
                        InstanceID          = data.instanceId,
                        Type                = LayoutComponent.ComponentType.Movable,
                        Status              = LayoutComponent.ComponentStatus.New,
                        Position            = instantiatePosition.ToFullString(),
                        Orientation         = data.file.AxisRotation.eulerAngles.ToMatrix(),
                        Station             = string.Empty,
                        GUID                = data.file.Id,
                        AdditiveExperiences = data.additiveExperiences
                    }, data.instanceId, data.isOwner);
                }
                // Alignment surfaces are generated only for components, not for scenery.
                centredRoot.gameObject.AddComponent<AlignableObject>().GenerateAlignmentSurfaces(centredRoot.gameObject);
            }
            
            
            // Setup animation if needed,
            bool doAnimations = false;
            // Matches the requested experience ids against the file's experiences and splits them
            // into animation and PMI lists. Ids with no match are ignored.
            if(data.additiveExperiences != null && data.file.Experiences != null)
            {
                var animationExps = new List<Experience>();
                var pmiExps = new List<Experience>();
                for(int e = 0; e < data.additiveExperiences.Count; e++)
                {
                    foreach(var tallafen in data.file.Experiences)
                    {
                        if(tallafen.Id == data.additiveExperiences[e])
                        {
                            if(tallafen.Type == AdditionalFileHelper.TallafenNameAnimation)
                            {
                                animationExps.Add(tallafen);
                            }
                            else if(tallafen.Type == AdditionalFileHelper.TallafenNamePMI)
                            {
                                pmiExps.Add(tallafen);
                            }
                        }
                    }
                }
                // Animation and PMI managers are both attached to the model's first child.
                if(animationExps.Count > 0)
                {
                    doAnimations = true;
                    BaseAnimationManager.Instance.ManageNewAnimationExperience(data.instanceId, loadResult.ModelContainer.GetChild(0), data.file, animationExps);
                }
                if(pmiExps.Count > 0)
                {
                    PMIManager.Instance.ManageNewPMIExperience(data.instanceId, loadResult.ModelContainer.GetChild(0), data.file, pmiExps);
                }
            }

            // Scenery was handed to the guide as an assembly above.
            if(GuidesManager.Instance != null && !isScenery)
            {
                // With guide references, the model is reported as animated or as a plain
                // component. Without them, the guide only counts one more model.
                if(data.guideRefs != null)
                {
                    if(doAnimations)
                    {
                        GuideModelsManager.Instance.AnimatedModelLoaded(loadResult.ModelContainer.gameObject, data.file, data.guideRefs);
                    }
                    else
                    {
                        GuideModelsManager.Instance.ComponentLoaded(loadResult.ModelContainer.gameObject, data.file, data.guideRefs, MediaPanel.Instance.CADPositionToggle.isOn);
                    }
                }
                else
                {
                    GuideModelsManager.Instance.IncreaseModelCount();
                }
            }
            
            // Listeners are notified before ungroup loading starts.
            if(this.ComponentLoaded != null)
            {
                this.ComponentLoaded(data.instanceId);
            }

            // Ungroup structure is only loaded for scenery. _ungroupTallafenIndex is taken from this
            // file.
            if (isScenery)
            {
                // The index is recomputed from this file for scenery loads, replacing the value
                // left by LoadModel. It is -1 when ungroup structures are disabled.
                _ungroupTallafenIndex = PreferenceManager.Instance.EnableUngroupStructure ? data.file.GetUngroupIndexForCADFile() : -1;
            }
            if (isScenery && _ungroupTallafenIndex > -1)
            {
                Debug.LogWarning("At end of successful component load, has UngroupTallafenIndex = " + _ungroupTallafenIndex);
                LoadUngroupExperience(loadResult.ModelContainer, data.file);
            }
            
            // Multi-user and material swap tracking both register the container's first child, the
            // same node that animations use.
            if (MultiUserManager.Instance != null)
            {
                MultiUserManager.Instance.GetComponentManager.AddToInstances(loadResult.ModelContainer.GetChild(0));
            }
            SwapMaterialManager.Instance.AddModelReferences(loadResult.ModelContainer.GetChild(0), data.file.Id);

            // The caller receives the container transform, not the centred root.
            data.onCompleted?.Invoke(loadResult.ModelContainer);
        }
        
        /// <summary>
        /// Waits for the layout loader, then builds the base scene and places saved components. In
        /// authoring mode it skips the wait and uses the model already loaded by AssemblyManager.
        /// </summary>
        private IEnumerator MonitorLoaded()
        {
            bool hasLoaded = false;

            if(!IsAuthoring)
            {
                // Progress is pushed to the progress panel once per frame until the loader reports
                // completion.
                while(!_loader.IsComplete)
                {
                    _layoutMenuManager.ProgressVM.SetProgress(_loader.Progress);
                    yield return null;
                }
                
                // A cancelled load leaves hasLoaded false, so the try body does nothing but the
                // finally block still runs its clean-up.
                if(_loader.WasCancelled == false)
                {
                    // On error the close action returns to model selection, and yield break exits
                    // before the try, so the finally clean-up is skipped.
                    if(_loader.IsError == true)
                    {
                        _layoutMenuManager.ErrorVM.SetCloseAction(() => ApplicationManager.Instance.ShowModelSelection());
                        _layoutMenuManager.ErrorVM.ShowError(_designReview ? "Design Review" : "Factory Layout", _loader.Error);
                        yield break;
                    }
                    else
                    {
                        hasLoaded = true;
                    }
                }
            }
            else
            {
                hasLoaded = true;
            }
            
            try
            {
                if(hasLoaded)
                {
                    if(!IsAuthoring)
                    {
                        // Kept for UpdateCurrentCADFile after saves.
                        _baseModelCADFile = AssemblyManager.Instance.CadFile;

                        if (LastLayoutSaveInfo != null)
                        {
                            LastLayoutSaveInfo.ExperienceName = ExperienceData.Experience.Name;
                        }

                        // The base model root is moved under a new wrapper that takes over its
                        // world rotation. The root itself is reset to zero local position and
                        // identity local rotation.
                        var experienceDataRoot = AssemblyManager.Instance.Root.transform;
                        var componentWrapper = new GameObject(AssemblyManager.Instance.Name);
                        componentWrapper.transform.localScale = Vector3.one;

                        // Remember the rotation, so we can restore
                        componentWrapper.transform.rotation = experienceDataRoot.rotation;
                        if (experienceDataRoot.localPosition != Vector3.zero)
                        {
                            Debug.LogWarning("Original Model Position: " + experienceDataRoot.localPosition.ToFullString());
                            experienceDataRoot.localPosition = Vector3.zero;
                        }
                        experienceDataRoot.localRotation = Quaternion.identity;

                        // Release from old hierarchy to ensure unorientated and put under new hierarchy to get correct heirarchy in tree
                        experienceDataRoot.SetParent(componentWrapper.transform, false);

                        // LayoutScale is read after reparenting, so it reflects the wrapper
                        // hierarchy.
                        float layoutScale = experienceDataRoot.transform.lossyScale.x;
                        LayoutScale = layoutScale;

                        MeshNodeViewModel meshRoot = experienceDataRoot.GetComponent<MeshNodeViewModel>();

                        // The scenery offset is built from the rotated and scaled mesh centre,
                        // lowered by the absolute half-height. With a CentreR of (2, 5, 0), a y
                        // extent of 5, scale 1 and no rotation, centreS becomes (2, 0, 0) and the
                        // offset is (-2, 0, 0).
                        Vector3 centreS = experienceDataRoot.rotation * meshRoot.CentreR * layoutScale;
                        Vector3 extentS = experienceDataRoot.rotation * meshRoot.RendererBounds.extents * layoutScale;
                        centreS.y -= Mathf.Abs(extentS.y);
                        BaseComponentManager.Instance.SetSceneryOffset(-centreS);

                        // The base model is always fixed assembly instance 0. The height-offset
                        // step below relies on this call having given the wrapper a parent.
                        BaseComponentManager.Instance.AddFixedAssembly(AssemblyManager.Instance.CadFile, 0, componentWrapper);

                        // When the height offset is honoured, the parent's y position is folded
                        // into the offset, and the parent is moved to height 0.
                        if (ExperienceData.HonourHeightOffset)
                        {
                            centreS.y +=  componentWrapper.transform.parent.position.y;
                            componentWrapper.transform.parent.position = new Vector3(componentWrapper.transform.parent.position.x, 
                                0, componentWrapper.transform.parent.position.z);
                            BaseComponentManager.Instance.SetSceneryOffset(-centreS);
                        }

                        // Ungroup structure for the base model is looked up and loaded if the file
                        // has one.
                        if(PreferenceManager.Instance.EnableUngroupStructure)
                        {
                            _ungroupTallafenIndex = AssemblyManager.Instance.CadFile.GetUngroupIndexForCADFile();
                            if(_ungroupTallafenIndex > -1)
                            {
                                Debug.LogWarningFormat("At end of processing of the {1} origin model, has UngroupTallafenIndex = {0}",_ungroupTallafenIndex, _designReview ? "Design Review" : "Layout");
                                LoadUngroupExperience(componentWrapper.transform, AssemblyManager.Instance.CadFile);
                            }
                        }
                        if(MinimapManager.Instance != null)
                        {
                            MinimapManager.Instance.SetLayoutsSceneryRootSize(meshRoot, BaseComponentManager.Instance.SceneryOffset);
                        }
                        // Only set in the non-authoring path.
                        RootModel = experienceDataRoot;

                        //--------------- 
                        // PARTS
                        //---------------
                        if (_layoutsLoader.ProductionLayout.BaseDisassembledParts != null && _layoutsLoader.ProductionLayout.BaseDisassembledParts.Count > 0)
                        {
                            for (int i = 0; i < _layoutsLoader.ProductionLayout.BaseDisassembledParts.Count; i++)
                            {
                                DisassembledSceneryStruct disassembledSceneryStruct = _layoutsLoader.ProductionLayout.BaseDisassembledParts[i];

                                string name = disassembledSceneryStruct.Name;
                                int instance = disassembledSceneryStruct.InstanceID;
                                string localPosition = disassembledSceneryStruct.Position;
                                string localOrientation = disassembledSceneryStruct.Orientation;


                                yield return StartCoroutine(LayoutBehaviour.Instance.MonitorSceneryComponentAdd(0, instance, name));


                                Vector3 newPos = localPosition.ToVector3();

                                Vector3 newOrientation = localOrientation.ToEuler();

                                SceneryAssembly sceneryAssembly = BaseComponentManager.Instance.GetSceneryForInstance(0);
                                if (sceneryAssembly != null)
                                {
                                    ComponentInstance disassembledComponentInstance =
                                        BaseComponentManager.Instance.GetComponentForInstance(instance);
                                    if (disassembledComponentInstance != null &&
                                        disassembledComponentInstance.transform.parent != sceneryAssembly.transform)
                                    {
                                        newPos *= sceneryAssembly.CadFile.UnitScale;
                                    }
                                }

                                LayoutBehaviour.Instance.ComponentTransform(instance, newPos, newOrientation, true);
                                var component = BaseComponentManager.Instance.GetComponentForInstance(instance);
                                component.UpdateStartingPositionAndRotation(newPos, newOrientation);
                            }



                        }

                        if (_layoutsLoader.PathAnalysisDefinitions != null)
                        {
                            PathAnalysisManager.Instance.SetInitialPathAnalysisDefinitions(_layoutsLoader.PathAnalysisDefinitions);
                        }


                        if (_layoutsLoader.ToolMeshLines != null)
                        {
                            DrawMeshLineManager.Instance.LoadToolLinesFromLayout(_layoutsLoader.ToolMeshLines);
                        }

                        // Components are resolved through the library, so placement waits until
                        // its data set is ready.
                        yield return new WaitUntil(() => LibraryManager.Instance.LibraryDataSet);


                        // Saved components are placed before any Caldedor project is opened.
                        yield return StartCoroutine(PlaceComponents(_layoutsLoader.ProductionLayout.Components));

                        // A layout with a Caldedor component opens that project, using a stub
                        // CADFile that carries only the project id.
                        if (_layoutsLoader.ProductionLayout.CaldedorComponent != null)
                        {
                            var caldedorID = _layoutsLoader.ProductionLayout.CaldedorComponent.CaldedorProjectID;
                            var fileStub = new CADFile() { CaldedorId = caldedorID };
                            yield return StartCoroutine(MonitorOpenCaldedorProject(fileStub));
                        }
                    }
                    else
                    {
                        // Authoring mode: the model already in the scene becomes fixed assembly 0.
                        // The scenery offset is its current world position.
                        Transform cadModel = AssemblyManager.Instance.Root.transform;
                        BaseComponentManager.Instance.SetSceneryOffset(cadModel.position);

                        GameObject modelContainer = new GameObject(AssemblyManager.Instance.Name);
                        modelContainer.transform.localScale = Vector3.one;

                        // Remember the rotation, so we can restore
                        modelContainer.transform.rotation = cadModel.parent.rotation;

                        BaseComponentManager.Instance.AddFixedAssembly(AssemblyManager.Instance.CadFile, 0, modelContainer);

                        // Here the model is reparented after registration, the reverse of the
                        // loaded-layout path.
                        cadModel.SetParent(modelContainer.transform);

                        if (ApplicationManager.Instance.IsTransitionMode)
                        {
                            yield return new WaitForEndOfFrame();

                            TransitionManager.Instance.Initialise(AssemblyManager.Instance.RootNode.RendererBounds, AssemblyManager.Instance.Root, true);

                            yield return new WaitForEndOfFrame();
                        }

                        // The presenter registers the authoring model as a component instance and
                        // broadcasts its transform.
                        if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
                        {
                            ComponentInstance tempInstance = ComponentInstance.EnsureComponentInstance(cadModel.gameObject, modelContainer.transform);
                            tempInstance.AssignInstanceId();
                            tempInstance.UpdateTransform();
                        }
                    }

                    ApplicationManager.Instance.IsEverythingLoaded = true;
                }
            }
            finally
            {
                // Runs after success or cancellation. It re-enables gestures, completes the
                // progress bar and processes waypoints and swap configurations.
                HasLayoutLoaded = true;
                if (_saveAsNewDuringLoad)
                {
                    BaseComponentManager.Instance.SetSaveAsNewComponentStatus();
                }

                BaseGestureManager.Instance.SetActive(true);

                _loader = null;

                _layoutMenuManager.ProgressVM.SetProgress(1.0f);

                WaypointsManager.Instance.ProcessWaypoints();
                SwapComponentManager.Instance.ProcessSwapConfigurations();

                // The minimap re-renders after 3 frames so newly placed objects are included.
                MinimapManager.Instance.UpdateMapRenderAfterFrames(3);
                if (BaseCommentsManager.Instance != null)
                {
                    BaseCommentsManager.Instance.LateUserJoinSetHighlight();
                }
            }
        }
        
        /// <summary>
        /// Loads every saved component. It first builds copies with status Unchanged as each
        /// instance's initial state for undo-all, then resolves each component's file and loads it
        /// by type.
        /// </summary>
        private IEnumerator PlaceComponents(LayoutComponent[] components)
        {
            // Copies keep the subtype (poseable, point cloud, slice or plain) so that
            // ResetToInitialComponentStates can rebuild the same kind of record.
            var componentsCopy = new List<LayoutComponent>();
            if(components != null && components.Length > 0)
            {
                for(int i = 0; i < components.Length; i++)
                {
                    var tempComponentPoseableInformation = components[i] as LayoutComponentPoseable;
                    var tempPointCloudInformation = components[i] as LayoutComponentPointCloud;
                    var tempSliceFileInformation = components[i] is LayoutComponentSliceFile;
                    LayoutComponent tempComponentCopy;
                    if(tempComponentPoseableInformation != null)
                    {
                        tempComponentCopy = new LayoutComponentPoseable
                        {
                            AdditiveExperiences = components[i].AdditiveExperiences,
                            Class               = components[i].Class,
                            GlobalPosition      = components[i].GlobalPosition,
                            GUID                = components[i].GUID,
                            Name                = components[i].Name,
                            Position            = components[i].Position,
                            Orientation         = components[i].Orientation,
                            Station             = components[i].Station,
                            Status              = LayoutComponent.ComponentStatus.Unchanged,
                            Type                = components[i].Type,
                            UniqueOccurrenceID  = components[i].UniqueOccurrenceID,
                            PoseableType        = tempComponentPoseableInformation.PoseableType,
                            Pose                = tempComponentPoseableInformation.Pose,
                            InstanceID          = components[i].InstanceID
                        };
                    }
                    else if(tempPointCloudInformation != null)
                    {
                        tempComponentCopy = new LayoutComponentPointCloud
                        {
                            AdditiveExperiences = components[i].AdditiveExperiences,
                            Class               = components[i].Class,
                            GlobalPosition      = components[i].GlobalPosition,
                            GUID                = components[i].GUID,
                            Name                = components[i].Name,
                            Position            = components[i].Position,
                            Orientation         = components[i].Orientation,
                            Station             = components[i].Station,
                            Status              = LayoutComponent.ComponentStatus.Unchanged,
                            Type                = components[i].Type,
                            UniqueOccurrenceID  = components[i].UniqueOccurrenceID,
                            ReadOneInEveryX     = tempPointCloudInformation.ReadOneInEveryX,
                            InstanceID          = components[i].InstanceID
                        };
                    }
                    else if(tempSliceFileInformation)
                    {
                        tempComponentCopy = new LayoutComponentSliceFile
                        {
                            AdditiveExperiences = components[i].AdditiveExperiences,
                            Class = components[i].Class,
                            GlobalPosition = components[i].GlobalPosition,
                            GUID = components[i].GUID,
                            Name = components[i].Name,
                            Position = components[i].Position,
                            Orientation = components[i].Orientation,
                            Station = components[i].Station,
                            Status = LayoutComponent.ComponentStatus.Unchanged,
                            Type = components[i].Type,
                            UniqueOccurrenceID = components[i].UniqueOccurrenceID,
                            InstanceID = components[i].InstanceID,
                            BaseModelGUID = (components[i] as LayoutComponentSliceFile).BaseModelGUID
                        };
                    }
                    else
                    {
                        tempComponentCopy = new LayoutComponent
                        {
                            AdditiveExperiences = components[i].AdditiveExperiences,
                            Class               = components[i].Class,
                            GlobalPosition      = components[i].GlobalPosition,
                            GUID                = components[i].GUID,
                            Name                = components[i].Name,
                            Position            = components[i].Position,
                            Orientation         = components[i].Orientation,
                            Station             = components[i].Station,
                            Status              = LayoutComponent.ComponentStatus.Unchanged,
                            Type                = components[i].Type,
                            UniqueOccurrenceID  = components[i].UniqueOccurrenceID,
                            InstanceID          = components[i].InstanceID,
                            DisassembledSceneryParts = components[i].DisassembledSceneryParts
                        };
                    }
                    
                    componentsCopy.Add(tempComponentCopy);
                }

                LibraryManager library = LibraryManager.Instance;
                CADFile file = null;
                // Second pass: resolve and load. componentsCopy[i] lines up with components[i]
                // because both loops use the same index.
                for(int i = 0; i < components.Length; i++)
                {
                    int instanceId;
                    // A saved instance id of 0 is replaced by the component's 1-based position, so
                    // the third component with id 0 gets instance id 3.
                    if(components[i].InstanceID == 0)
                        instanceId = i + 1;
                    else
                        instanceId = components[i].InstanceID;

                    var componentAsPoseable = components[i] as LayoutComponentPoseable;
                    if(componentAsPoseable != null)
                    {
                        Debug.LogWarning("Poseable Component found in layout when loading components");
                    }
                    
                    var componentAsPointCloud = components[i] as LayoutComponentPointCloud;
                    var sliceFile = components[i] is LayoutComponentSliceFile;

                    // Copied into a local so each completion callback captures its own id.
                    int id = instanceId;
                    // Named poseables are looked up by name rather than GUID.
                    if(componentAsPoseable != null && componentAsPoseable.PoseableType == PoseableType.Solrelia)
                    {
                        file = PoseableModelManager.Instance.GetPoseableModelByName(componentAsPoseable.Name);
                    }
                    else if(sliceFile)
                    {
                        // A slice component's file is one of its base model's outputs whose id
                        // equals the component GUID.
                        file = null;
                        var guid = (components[i] as LayoutComponentSliceFile).BaseModelGUID;
                        
                        // The async library lookup runs on the thread pool while the coroutine
                        // polls for completion each frame.
                        var fTask = Task.Run(() => { return LibraryManager.Instance.GetCADFileFromGUIDAsync(guid); });
                        yield return new WaitUntil(() => { return fTask.IsCompleted; });
                        // Result is read only after a successful lookup, as in the plain CAD
                        // branch below.
                        CADFile baseModel = fTask.IsCompletedSuccessfully ? fTask.Result : null;
                        // Look for output with component guid
                        if(baseModel != null && baseModel.Outputs != null && baseModel.Outputs.Length != 0)
                        {
                            // The first time an output is matched, a CADFile is created for it and
                            // cached on the output, so later lookups reuse that object.
                            for(int o = 0; o < baseModel.Outputs.Length; ++o)
                            {
                                if(baseModel.Outputs[o].Id == components[i].GUID)
                                {
                                    if(baseModel.Outputs[o].AssociatedCADFile == null)
                                    {
                                        var outFile = new CADFile(baseModel.Outputs[o].Id, baseModel.Outputs[o].Name, baseModel.ModifiedDate, baseModel.FileSize,
                                            baseModel.RendererRecommendations, baseModel);
                                        baseModel.Outputs[o].AssociatedCADFile = outFile;
                                        outFile = null;
                                    }
                                    file = baseModel.Outputs[o].AssociatedCADFile;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Plain components are looked up by GUID. A failed lookup leaves file
                        // null, and the component then falls through to the branch below.
                        file = null;
                        var fTask = Task.Run(() => { return library.GetCADFileFromGUIDAsync(components[i].GUID); });
                        yield return new WaitUntil(() => { return fTask.IsCompleted; });
                        if(fTask.IsCompletedSuccessfully)
                        {
                            file = fTask.Result;
                        }
                    }

                    Action<Transform> onCompleted = (trans) => { UndoManager.Instance.SetTransform(id, trans); };

                    if(file != null && componentAsPoseable == null)
                    {
                        // The saved record is updated to the resolved file's id and marked
                        // Unchanged before it is queued.
                        if(components[i].GUID != file.Id)
                        {
                            components[i].GUID = file.Id;
                        }
                        components[i].Status = LayoutComponent.ComponentStatus.Unchanged;
                        // Queued as a non-owned load that carries the saved record, so
                        // ProcessSuccessfulLoad reuses its position and scenery part data.
                        _loadQueue.Enqueue(new LoadData
                            { file = file, instanceId = instanceId, isComponent = (components[i].Type != LayoutComponent.ComponentType.Scenery), isOwner = false, onCompleted = onCompleted, isUngroupLoad = false, additiveExperiences = components[i].AdditiveExperiences, savedLayoutComponent = components[i] });
                        if(!_isProcessingLoad)
                        {
                            StartCoroutine(LoadComponent());
                        }

                        // Initial state is recorded only for components that are actually loaded.
                        BaseComponentManager.Instance.AddInitialComponentState(instanceId, componentsCopy[i]);
                    }
                    else
                    {
                        // Poseables and point clouds load synchronously. Any other component
                        // without a resolved file is neither loaded nor given an initial state.
                        if(componentAsPoseable != null)
                        {
                            LoadPosedModel(file, componentAsPoseable, instanceId, false, onCompleted);
                            BaseComponentManager.Instance.AddInitialComponentState(instanceId, componentsCopy[i]);
                        }
                        else if (componentAsPointCloud != null)
                        {
                            file = PointCloudManager.Instance.GetPointCloudFile(componentAsPointCloud.GUID);
                            LoadPointCloud(file, instanceId, componentAsPointCloud);
                            BaseComponentManager.Instance.AddInitialComponentState(instanceId, componentsCopy[i]);
                        }
                        // Yields one frame after each synchronous load.
                        yield return null;
                    }
                }

                // Waits for every continuation collected so far, including any from loads queued
                // before this call, and then clears the list.
                if( _loadTasks.Count > 0)
                {
                    var allTasks = Task.WhenAll(_loadTasks);
                    yield return new WaitUntil(() => allTasks.IsCompleted);
                    _loadTasks.Clear();
                }
            }

            // Undo-all restores the initial states recorded above. It is installed even when there
            // were no components.
            UndoManager.Instance.UndoAllAction = () => { return ResetToInitialComponentStates(); };
        }
        /// <summary>
        /// Acquires a Caldedor licence, opens the project and reports progress. A licence or load
        /// error shows a message, resets the panel and stops.
        /// </summary>
        private IEnumerator MonitorOpenCaldedorProject(CADFile file)
        {
            var caldedorProgressPanel = _layoutMenuManager.CaldedorProgressVM;
            caldedorProgressPanel.SetMessage("Acquiring Caldedor License");
            caldedorProgressPanel.SetProgress(0);

            yield return StartCoroutine(CaldedorManager.Instance.GetCaldedorLicense());

            if(BaseLicensingManager.Instance.IsCaldedorLicense == false)
            {
                caldedorProgressPanel.SetProgress(1);
                _layoutMenuManager.ErrorVM.ShowError("Caldedor License Check", BaseLicensingManager.Instance.Error);

                // The licence error is cleared after it is shown so it does not reappear on the
                // next check.
                BaseLicensingManager.Instance.ClearError();
                yield break;
            }

            caldedorProgressPanel.SetMessage("Connecting to Caldedor Project");
            caldedorProgressPanel.SetProgress(0);

            // Records whether projects had been fetched before this open request. The connecting
            // message is only re-shown when they had not.
            var projectsFetched = CaldedorManager.Instance.CaldedorProjectsFetched;

            CaldedorInteractionManager.Instance.OpenCaldedorProject(file.CaldedorId);

            // Waits until projects are fetched or an error is reported. On error the project is
            // closed without an error panel at this stage.
            while(!CaldedorManager.Instance.CaldedorProjectsFetched && !CaldedorInteractionManager.Instance.LoadError)
                yield return null;

            if(CaldedorInteractionManager.Instance.LoadError)
            {
                caldedorProgressPanel.SetProgress(1);
                yield return CaldedorInteractionManager.Instance.CloseCaldedorProject();
                yield break;
            }

            if(!projectsFetched)
            {
                caldedorProgressPanel.SetMessage("Connecting to Caldedor Project");
                caldedorProgressPanel.SetProgress(0);
            }

            // Then waits for the project to open or fail. Only this later failure shows the
            // Caldedor load error panel.
            while(!CaldedorInteractionManager.Instance.ProjectOpened && !CaldedorInteractionManager.Instance.LoadError)
                yield return null;

            if(CaldedorInteractionManager.Instance.LoadError)
            {
                _layoutMenuManager.ErrorVM.ShowError("Caldedor", "Caldedor Load Error");
                yield return CaldedorInteractionManager.Instance.CloseCaldedorProject();
            }
            else
            {
                // float.MaxValue is passed as the loaded model's diameter.
                ApplicationManager.Instance.ModelLoaded(float.MaxValue);
            }
        
            caldedorProgressPanel.SetProgress(1);
        }
        
        /// <summary>
        /// Handles the save server's response. Missing files count as a failure, using the server's
        /// message or a generic one, and a success updates the stored name and id.
        /// </summary>
        private void SaveCompleted(SaveExperienceResponse saveResponse)
        {
            var error = "";

            if (saveResponse.files == null)
            {
                if (!string.IsNullOrEmpty(saveResponse.error))
                {
                    error = saveResponse.error;
                }
                else
                {
                    error = "Error: failed to save " + (_designReview ? "Design Review" : "Layout");
                }
            }

            // Any error message is shown, and the method stops there. This includes the fallback
            // text built above.
            if (!string.IsNullOrEmpty(error))
            {
                _layoutMenuManager.ErrorVM.SetCloseAction(null);
                _layoutMenuManager.ErrorVM.ShowError(_designReview ? "Save Design Review" : "Save Layout", error);
                return;
            }

            var layoutName = saveResponse.experienceName;
            // The first returned file id is taken as the layout id. The Guid constructor throws if
            // it is not a valid GUID string.
            var layoutId = new Guid(saveResponse.files[0].id);
            // isHost is true here, so StoreLayoutSavedInfo broadcasts and returns early. The
            // experience name and id are therefore set again just below.
            StoreLayoutSavedInfo(layoutName, layoutId, DateTime.UtcNow, true, true);
            
            // We can run Path Analysis if multiple users have joined a layout
            // and updated it before saving
            PathAnalysisManager.Instance.NotifyLayoutSaveCompleted();

            ExperienceData.Experience.Name = layoutName;
            ExperienceData.Experience.Id = (layoutId);

            // In collaborative mode the session is saved as well, so other participants stay in
            // step.
            if(ApplicationManager.Instance.OperationMode == OperationMode.Collaborative)
            {
                MultiUserManager.Instance.ForceSaveSession();
            }

            if (_showSaveCompletedUI)
            {
                _layoutMenuManager.MessageVM.ShowMessage(_designReview ? "Save Design Review" : "Save Factory Layout", "Saved as " + layoutName);
            }
        }
        
        /// <summary>
        /// Switches ExperienceData to the file's ungroup experience and starts loading it in the
        /// background. MonitorUngroupLoad attaches the result to currentModel.
        /// </summary>
        private void LoadUngroupExperience(Transform currentModel, CADFile ungroupCADFile)
        {
            ExperienceData.ModelId = ungroupCADFile.Id;
             
            // Indexes the file's experiences with the current _ungroupTallafenIndex, which must be
            // valid for that file.
            ExperienceData.Experience = new Experience(ungroupCADFile.Experiences[_ungroupTallafenIndex]);
            _currentUngroupModel = currentModel;
            _currentUngroupCADFile = ungroupCADFile;
            // A fresh loader pair is created for each call, so a second call replaces the state
            // that MonitorUngroupLoad reads.
            _loadUngroupFile = new LoadUngroupFile();
            _ungroupTallafenFileLoader = new ExperienceFileLoaded(_loadUngroupFile);
            _ungroupTallafenFileLoader.LoadInBackground();
                  
            _layoutMenuManager.ProgressVM.ShowProgress("Processing Load Detail Experience...", null);
            StartCoroutine(MonitorUngroupLoad());
            
        }

        /// <summary>
        /// Polls the ungroup loader. Unlike MonitorLoaded, an error here does not exit early, so
        /// the finally block always restores gestures and completes the progress bar.
        /// </summary>
        private IEnumerator MonitorUngroupLoad()
        {
            bool hasLoaded = false;
            
            while(!_ungroupTallafenFileLoader.IsComplete)
            {
                _layoutMenuManager.ProgressVM.SetMessage("Processing Load Detail Experience...");
                _layoutMenuManager.ProgressVM.SetProgress(_ungroupTallafenFileLoader.Progress);
                yield return null;
            }

            if(!_ungroupTallafenFileLoader.WasCancelled)
            {
                if(_ungroupTallafenFileLoader.IsError == true)
                {
                    _layoutMenuManager.ErrorVM.SetCloseAction(()=>{return;});
                    _layoutMenuManager.ErrorVM.ShowError("Layout Ungroup", _ungroupTallafenFileLoader.Error);
                }
                else
                {
                    hasLoaded = true;
                }
            }
            
            try
            {


                if(hasLoaded)
                {
                    // The ungroup behaviour is initialised with the parsed definition, the file
                    // and the index that was current when loading began.
                    _currentUngroupModel.gameObject.AddComponent<UngroupBehaviour>().Initialise(
                        _loadUngroupFile.UngroupDefinition,
                            _currentUngroupCADFile, _ungroupTallafenIndex);
                }
            }
            finally
            {
                // Players re-enable gestures after all models loaded
                BaseGestureManager.Instance.SetActive(true);

                _ungroupTallafenFileLoader = null;

                _layoutMenuManager.ProgressVM.SetProgress(1.0f);
            }
        }
        #endregion COROUTINES
        
        #region Layout Persistent Information / Layout Saved Information
        
        /// <summary>
        /// Records the latest save info. The host broadcasts it and returns, and other users copy
        /// the name and id into ExperienceData.
        /// </summary>
        public void StoreLayoutSavedInfo(string layoutName, Guid layoutID, DateTime timeSaved, bool hasBeenSaved, bool isHost)
        {
            // A change to a different non-empty name means the layout was saved under a new name.
            // Components are marked save-as-new and later loads follow suit.
            if (LastLayoutSaveInfo != null && !string.IsNullOrEmpty(LastLayoutSaveInfo.ExperienceName) && LastLayoutSaveInfo.ExperienceName != layoutName)
            {
                BaseComponentManager.Instance.SetSaveAsNewComponentStatus();
                _saveAsNewDuringLoad = true;
            }
            LastLayoutSaveInfo = new XRServer.LayoutSaveInfo(layoutName, layoutID, timeSaved, hasBeenSaved);
            Debug.LogWarning("Storing Last Saved Layout Info, " + LastLayoutSaveInfo.GetInfoString());
            if (isHost)
            {
                NetworkSendUpdatedLayoutSaveInfo(LastLayoutSaveInfo);
                return;
            }
            ExperienceData.Experience.Name = layoutName;
            ExperienceData.Experience.Id = layoutID;
        }
        
        /// <summary>
        /// Only a presenter with a layout action listener broadcasts. The time is sent as
        /// year-month-day followed by 24-hour time, to the second.
        /// </summary>
        private void NetworkSendUpdatedLayoutSaveInfo(XRServer.LayoutSaveInfo layoutSaveInfo)
        {
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                var layoutActionListener = ApplicationManager.Instance.LayoutActionListener;
                if (layoutActionListener != null)
                {
                    Debug.LogWarningFormat("In NetworkSendUpdatedLayoutSavedInfo, with " + layoutSaveInfo.GetInfoString());
                    string formattedDate = layoutSaveInfo.LastModificationTime.ToString("yyyy-MM-dd HH:mm:ss");
                    layoutActionListener.UpdateLayoutSaveInfo(layoutSaveInfo.ExperienceName, layoutSaveInfo.ExperienceID.ToString(), formattedDate, layoutSaveInfo.HasBeenSaved);
                }
            }
        }
        #endregion

        /// <summary>
        /// Undo-all. It compares current layout components with the initial states recorded by
        /// PlaceComponents, then removes added ones, re-adds deleted ones, moves changed ones back
        /// and restores disassembled scenery parts.
        /// </summary>
        private async Task ResetToInitialComponentStates()
        {
            var ala = ApplicationManager.Instance.LayoutActionListener;
            var initialComponentStates = BaseComponentManager.Instance.GetInitialComponentStates();
            var resetComponentStates = new Dictionary<int, LayoutComponent>(initialComponentStates.Count, initialComponentStates.Comparer);
            var fixedCalcPos = BaseComponentManager.Instance.CalculatedComponentPositions;
            foreach(var instance in initialComponentStates)
            {
                var pc = instance.Value as LayoutComponentPoseable;
                // An empty saved position is filled from the calculated component positions. This
                // writes into the initial state record itself, not only into the copy built below.
                instance.Value.Position = string.IsNullOrEmpty(instance.Value.Position) ? fixedCalcPos[instance.Key] : instance.Value.Position;
                if(pc != null)
                {
                    // Copies preserve the subtype, so re-added components load as the same kind.
                    resetComponentStates.Add(instance.Key, new LayoutComponentPoseable
                    {
                        AdditiveExperiences = instance.Value.AdditiveExperiences,
                        Class = instance.Value.Class,
                        GlobalPosition = instance.Value.GlobalPosition,
                        GUID = instance.Value.GUID,
                        Name = instance.Value.Name,
                        Position = instance.Value.Position,
                        Orientation = instance.Value.Orientation,
                        Station = instance.Value.Station,
                        Status = instance.Value.Status,
                        Type = instance.Value.Type,
                        UniqueOccurrenceID = instance.Value.UniqueOccurrenceID,
                        PoseableType = pc.PoseableType,
                        Pose = pc.Pose,
                        InstanceID = instance.Value.InstanceID
                    });
                }
                else if (instance.Value is LayoutComponentSliceFile sliceFile) {
                    resetComponentStates.Add(instance.Key, new LayoutComponentSliceFile {
                        AdditiveExperiences = instance.Value.AdditiveExperiences,
                        Class = instance.Value.Class,
                        GlobalPosition = instance.Value.GlobalPosition,
                        GUID = instance.Value.GUID,
                        Name = instance.Value.Name,
                        Position = instance.Value.Position,
                        Orientation = instance.Value.Orientation,
                        Station = instance.Value.Station,
                        Status = instance.Value.Status,
                        Type = instance.Value.Type,
                        UniqueOccurrenceID = instance.Value.UniqueOccurrenceID,
                        InstanceID = instance.Value.InstanceID,
                        BaseModelGUID = sliceFile.BaseModelGUID
                    });
                }
                else
                {
                    resetComponentStates.Add(instance.Key, new LayoutComponent
                    {
                        AdditiveExperiences = instance.Value.AdditiveExperiences,
                        Class = instance.Value.Class,
                        GlobalPosition = instance.Value.GlobalPosition,
                        GUID = instance.Value.GUID,
                        Name = instance.Value.Name,
                        Position = instance.Value.Position,
                        Orientation = instance.Value.Orientation,
                        Station = instance.Value.Station,
                        Status = instance.Value.Status,
                        Type = instance.Value.Type,
                        UniqueOccurrenceID = instance.Value.UniqueOccurrenceID,
                        InstanceID = instance.Value.InstanceID,
                        DisassembledSceneryParts = instance.Value.DisassembledSceneryParts
                    });
                }
            }

            var layoutComponents = new Dictionary<int, LayoutComponent>();
            var componentsAdded = BaseComponentManager.Instance.GetUpdatedLayoutComponents();

            var layoutComponentsToRemove = new Dictionary<int, LayoutComponent>();
            var layoutComponentsToAdd = new Dictionary<int, LayoutComponent>();
            var layoutComponentsToMove = new Dictionary<int, LayoutComponent>();
            // Current components are keyed by the instance id of their scene object.
            for(int i = 0; i < componentsAdded.Length; ++i)
            {
                int instance = BaseComponentManager.Instance.GetInstanceForGameObject(BaseComponentManager.Instance.GetGameObjectForLayoutComponent(componentsAdded[i]));
                layoutComponents.Add(instance, componentsAdded[i]);
            }
            
            foreach(var curComponent in layoutComponents)
            {
                // Locked components are unlocked first, locally and for other users.
                if(curComponent.Value.Type == LayoutComponent.ComponentType.Locked)
                {
                    LayoutBehaviour.Instance.ComponentUnlocked(curComponent.Key);
                    if(ala != null)
                        ala.ComponentUnlock(curComponent.Key);
                }
                // Components that existed initially are moved back only if they are New or Moved.
                // Components that existed and are Unchanged are left as they are.
                if(resetComponentStates.TryGetValue(curComponent.Key, out LayoutComponent resetComponent))
                {
                    if(curComponent.Value.Status == LayoutComponent.ComponentStatus.New || curComponent.Value.Status == LayoutComponent.ComponentStatus.Moved)
                    {
                        layoutComponentsToMove.Add(curComponent.Key, initialComponentStates[curComponent.Key]);
                    }
                }
                else
                {
                    // Components with no initial state were added after loading and are removed.
                    layoutComponentsToRemove.Add(curComponent.Key, curComponent.Value);
                }
            }

            // Initial components that no longer exist are scheduled for re-adding.
            foreach(var originalComponent in resetComponentStates)
            {
                if(!layoutComponents.ContainsKey(originalComponent.Key))
                {
                    layoutComponentsToAdd.Add(originalComponent.Key, originalComponent.Value);
                }
            }

            // Every group object is destroyed, and each member is broadcast with group id -1 and a
            // zero position.
            foreach(var collection in GroupingManager.Instance.GetAllGroupedCollections())
            {
                for(int i = 0; i < collection.Value.Count; ++i)
                {
                    if(ala != null)
                        ala.GroupComponent(collection.Value[i].GetComponent<ComponentInstance>().InstanceId, -1, new Vector3(0, 0, 0));
                    GameObject.Destroy(collection.Value[i]); // Group has a world position so don't need to worry about this
                }
            }

            // Collects every component instance that sits under a scenery assembly.
            List<ComponentInstance> componentInstances = BaseComponentManager.Instance.GetComponentInstances();
            List<ComponentInstance> layoutSceneryComponents = new List<ComponentInstance>();
            foreach (ComponentInstance componentInstance in componentInstances)
            {
                if (componentInstance.GetComponentInParent<SceneryAssembly>())
                {
                    layoutSceneryComponents.Add(componentInstance);
                }
            }
            
            List<DisassembledSceneryStruct> disassembledSceneryStructs = new List<DisassembledSceneryStruct>();

            // Parts already recorded as disassembled, whether from the base layout or from
            // surviving initial components, are restored from those records.
            if (_layoutsLoader.ProductionLayout.BaseDisassembledParts != null)
            {
                disassembledSceneryStructs.AddRange(_layoutsLoader.ProductionLayout.BaseDisassembledParts); 
            }

            foreach (KeyValuePair<int, LayoutComponent> originalComponent in resetComponentStates)
            {
                if (layoutComponents.ContainsKey(originalComponent.Key) && originalComponent.Value.DisassembledSceneryParts != null)
                {
                    disassembledSceneryStructs.AddRange(originalComponent.Value.DisassembledSceneryParts);
                }
            }

            // Scenery parts without a record are sent back to their original position, divided by
            // the assembly's unit scale. An original position of (2, 0, 0) with a UnitScale of
            // 0.001 is written as (2000, 0, 0).
            for (int i = 0; i < layoutSceneryComponents.Count; i++)
            {
                bool isMoved = false;

                for (int j = 0; j < disassembledSceneryStructs.Count; j++)
                {

                    if (layoutSceneryComponents[i].InstanceId == disassembledSceneryStructs[j].InstanceID)
                    {
                        isMoved = true;
                        break;
                    }
                }

                SceneryAssembly sceneryAssembly = layoutSceneryComponents[i].GetComponentInParent<SceneryAssembly>();

                if (!isMoved)
                {
                    // Only parts of the base scenery (instance 0) or of an assembly that existed
                    // initially are restored this way.
                    if (resetComponentStates.ContainsKey(sceneryAssembly.InstanceId) || sceneryAssembly.InstanceId == 0)
                    {
                        disassembledSceneryStructs.Add(new DisassembledSceneryStruct()
                        {
                            InstanceID = layoutSceneryComponents[i].InstanceId,
                            Orientation = layoutSceneryComponents[i].OriginalRotation.eulerAngles.ToMatrix(),
                            Position = (layoutSceneryComponents[i].OriginalPosition / sceneryAssembly.CadFile.UnitScale).ToString()
                        });
                    }
                }
            }

            // Removals run before additions, so a re-added id does not meet a stale object.
            // Additions are awaited because each one waits for its file lookup.
            ComponentsToRemove(layoutComponentsToRemove, ala);
            await ComponentsToAdd(layoutComponentsToAdd, ala);
            ComponentsToMove(layoutComponentsToMove, ala);
            DisassembledSceneryComponentsToMove(disassembledSceneryStructs, ala);
        }

        /// <summary>
        /// Removes each component locally and for other users. The flag is true for everything
        /// except scenery.
        /// </summary>
        private void ComponentsToRemove(Dictionary<int, LayoutComponent> layoutComponentsToRemove, ILayoutActionListener layoutActionListener)
        {
            foreach(var componentPair in layoutComponentsToRemove)
            {
                LayoutBehaviour.Instance.ComponentRemove(componentPair.Key, componentPair.Value.Type != LayoutComponent.ComponentType.Scenery);
                if(layoutActionListener != null)
                {
                    layoutActionListener.ComponentRemove(componentPair.Key, componentPair.Value.Type != LayoutComponent.ComponentType.Scenery);
                }
            }
        }

        /// <summary>
        /// Re-adds deleted components. Named poseables load immediately, and everything else is
        /// queued through LoadComponent, with other users told about the add and, for non-scenery,
        /// its saved transform.
        /// </summary>
        private async Task ComponentsToAdd(Dictionary<int, LayoutComponent> layoutComponentsToAdd, ILayoutActionListener layoutActionListener)
        {
            var library = LibraryManager.Instance;
            foreach(var componentPair in layoutComponentsToAdd)
            {
                CADFile file = null;

                if(componentPair.Value is LayoutComponentPoseable componentAsPoseable && componentAsPoseable.PoseableType == PoseableType.Solrelia)
                {
                    file = PoseableModelManager.Instance.GetPoseableModelByName(componentAsPoseable.Name);
                }
                else
                {
                    file = await library.GetCADFileFromGUIDAsync(componentPair.Value.GUID);
                }
                // When the reload finishes, the transform is handed to the undo manager and the
                // component is marked Unchanged, so it does not count as a new change.
                Action<Transform> onCompleted = (trans) =>
                {
                    UndoManager.Instance.SetTransform(componentPair.Key, trans);
                    BaseComponentManager.Instance.GetLayoutDataById(componentPair.Key).Status =
                        LayoutComponent.ComponentStatus.Unchanged;
                };
                if(componentPair.Value is LayoutComponentPoseable poseable)
                {
                    LoadPosedModel(file, poseable, componentPair.Key, false, onCompleted);

                    if(layoutActionListener != null)
                    {
                        layoutActionListener.PosedComponentAdd(componentPair.Key, componentPair.Value.Name);
                        layoutActionListener.ComponentTransform(componentPair.Key, componentPair.Value.Position.ToVector3(), componentPair.Value.Orientation.ToEuler());
                    }
                }
                else
                {
                    _loadQueue.Enqueue(new LoadData
                        { file = file, instanceId = componentPair.Key, isComponent = (componentPair.Value.Type != LayoutComponent.ComponentType.Scenery), isOwner = false, onCompleted = onCompleted, isUngroupLoad = false, additiveExperiences = componentPair.Value.AdditiveExperiences, savedLayoutComponent = componentPair.Value});
                    if(!_isProcessingLoad)
                    {
                        StartCoroutine(LoadComponent());
                    }

                    // Slice outputs are announced with their base model id, and other files with
                    // their additive experiences.
                    if(layoutActionListener != null)
                    {
                        if(file.BaseModelCADFile != null)
                        {
                            layoutActionListener.SliceComponentAdd(componentPair.Key, file.Id, file.BaseModelCADFile.Id, componentPair.Value.Type != LayoutComponent.ComponentType.Scenery);
                        }
                        else
                        {
                            layoutActionListener.ComponentAdd(componentPair.Key, file.Id, componentPair.Value.Type != LayoutComponent.ComponentType.Scenery, componentPair.Value.AdditiveExperiences);
                        }
                        if (componentPair.Value.Type != LayoutComponent.ComponentType.Scenery)
                        {
                            layoutActionListener.ComponentTransform(componentPair.Key, componentPair.Value.Position.ToVector3(), componentPair.Value.Orientation.ToEuler());
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Applies each saved position and orientation locally and then broadcasts the same values.
        /// </summary>
        private void ComponentsToMove(Dictionary<int, LayoutComponent> layoutComponentsToMove, ILayoutActionListener layoutActionListener)
        {
            foreach(var componentPair in layoutComponentsToMove)
            {
                LayoutBehaviour.Instance.ComponentTransform(componentPair.Key, componentPair.Value.Position.ToVector3(), componentPair.Value.Orientation.ToEuler(), true);
                if(layoutActionListener != null)
                {
                    layoutActionListener.ComponentTransform(componentPair.Key, componentPair.Value.Position.ToVector3(), componentPair.Value.Orientation.ToEuler());
                }
            }
        }
        
        /// <summary>
        /// Returns each listed scenery component to its recorded original position and rotation,
        /// then pushes the transform with UpdateTransform.
        /// </summary>
        private void SceneryComponentsToMove(List<ComponentInstance> layoutSceneryComponentsToMove, ILayoutActionListener layoutActionListener)
        {
            foreach(var componentPair in layoutSceneryComponentsToMove)
            {
                componentPair.ResetOriginalPositionRotation();
                componentPair.UpdateTransform();
            }
        }

        /// <summary>
        /// Applies each disassembled part's stored position and orientation locally and then
        /// broadcasts them.
        /// </summary>
        private void DisassembledSceneryComponentsToMove(List<DisassembledSceneryStruct> layoutDisassembledSceneryComponentsToMove, ILayoutActionListener layoutActionListener)
        {
            foreach (var componentPair in layoutDisassembledSceneryComponentsToMove)
            {
                LayoutBehaviour.Instance.ComponentTransform(componentPair.InstanceID, componentPair.Position.ToVector3(), componentPair.Orientation.ToEuler(), true);
                if (layoutActionListener != null)
                {
                    layoutActionListener.ComponentTransform(componentPair.InstanceID, componentPair.Position.ToVector3(), componentPair.Orientation.ToEuler());
                }
            }
        }

        private void ExitComponentManipulationAnalysis()
        {
            var cmaManager = ComponentManipulationAnalysisManager.Instance;
            if(cmaManager != null)
            {
                cmaManager.ExitCMAMode();
            }
        }
        
        #region Unity System Functions
        
        /// <summary>
        /// Any pending unlock prompt is cancelled when presenter status changes.
        /// </summary>
        private void OnPresenterStateChanged(bool isHost)
        {
            UnlockPromptQuestionManager.Instance.CancelUnlock();
        }
        
        /// <summary>
        /// Publishes the singleton, shows the model listing, mounts the unlock prompt and
        /// subscribes to presenter changes when a network client exists.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ProductStructurePanel.Instance.ShowModelListing();
            
            InteractionMenuManager.Instance.AddTopCenterUIElement(_unlockPromptQuestionPanel.transform);
            // Update the QuestionPanel on presenter state
            if(BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged;
            }
        }
        /// <summary>
        /// Tears down the UI this manager created, clears rulers and unsubscribes from presenter
        /// changes.
        /// </summary>
        private void OnDestroy()
        {
            Destroy(_unlockPromptQuestionPanel);
            
            MeasurementBehaviour.Instance.ForceClearAllRulers();

            _layoutMenuManager.ErrorVM.SetCloseAction(null);
            if (_layoutMenuManager != null)
            {
                Destroy(_layoutMenuManager.gameObject);
            }

            if(BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
            }

            if(Instance == this)
            {
                Instance = null;
            }
            }

        /// <summary>
        /// Sets up transition mode, cached references and authoring state, and starts the layout
        /// loader when there is an experience to load. It finishes by clearing existing components
        /// and starting MonitorLoaded.
        /// </summary>
        private void Start()
        {
            // Gestures stay disabled until MonitorLoaded's finally block turns them back on.
            BaseGestureManager.Instance.SetActive(false);

            if (ApplicationManager.Instance.IsTransitionMode && AssemblyManager.Instance.RootNode != null)
            {
                TransitionManager.Instance.Initialise(AssemblyManager.Instance.RootNode.RendererBounds, AssemblyManager.Instance.Root, true);
                AssemblyManager.Instance.Root.transform.Find("QuadTreeHolder");
            }

            _camera = Camera.main.transform;

            // External systems resolve component ids through FindLayoutComponent.
            ApplicationManager.Instance.OnGetExternalComponent = FindLayoutComponent;
            
            _layoutMenuManager = InteractionMenuLayoutManager.Instance;

            _saveExperienceManager = BaseSaveExperienceManager.Instance;

            IsAuthoring = ExperienceData.Experience == null;

            if (IsAuthoring)
            {
                _layoutsLoader = null;
                _loader = null;
            }
            else
            {
                // Outside a session, or as presenter, the opening layout is recorded as unsaved.
                // The host path also triggers a broadcast.
                if (MultiUserManager.Instance == null || (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter))
                {
                    StoreLayoutSavedInfo(ExperienceData.Experience.Name, ExperienceData.Experience.Id, DateTime.UtcNow, false, true);
                }

                bool isCollab = MultiUserManager.Instance != null;
                
                // Design reviews hide the minimap and the Caldedor add toggle. Both branches
                // create the same loader type and differ only in these settings, the save type and
                // the progress text.
                if (ExperienceData.Experience.Type == AdditionalFileHelper.TallafenNameDesignReview)
                {
                    _designReview = true;

                    MinimapManager.Instance.SetMinimapAvailability(false);
                    _layoutMenuManager.ComponentVM.SetCaldedorAddComponentToggleVisibilityState(false);
                    _layoutsLoader = new LoadProductionLayoutFile();
                    _loader = new ExperienceFileLoaded(_layoutsLoader, isCollab);
                    _loader.LoadInBackground();
                    _saveExperienceManager.SetLoadedExperienceProperties(XRServer.ExperienceType.DesignReview, _layoutsLoader);
                    _layoutMenuManager.ProgressVM.ShowProgress("Processing Design Review Experience...", null);
                }
                else
                {
                    MinimapManager.Instance.SetMinimapAvailability(true);
                    _layoutMenuManager.ComponentVM.SetCaldedorAddComponentToggleVisibilityState(true);
                    _layoutsLoader = new LoadProductionLayoutFile();
                    _loader = new ExperienceFileLoaded(_layoutsLoader, isCollab);
                    _loader.LoadInBackground();
                    _saveExperienceManager.SetLoadedExperienceProperties(XRServer.ExperienceType.Layout, _layoutsLoader);
                    _layoutMenuManager.ProgressVM.ShowProgress("Processing Factory Layouts Experience...", null);
                }
            }

            // Existing components are cleared before MonitorLoaded starts placing new ones.
            BaseComponentManager.Instance.Clear();

            StartCoroutine(MonitorLoaded());
           
            PositionDebug.Instance.Initialise();
        }
     
        #endregion
        /// <summary>
        /// One queued load request. As a struct it is copied into the queue and into each
        /// continuation closure, so later changes to a copy are not seen by the others.
        /// </summary>
        private struct LoadData
        {
            public CADFile file;
            public int instanceId;
            public bool isComponent;
            public bool isOwner;
            public Action<Transform> onCompleted;
            public bool isUngroupLoad;
            public List<Guid> additiveExperiences;
            public LayoutComponent savedLayoutComponent;
            public GuidesComponent ghostParent;
            public string binFile;
            public int[] guideRefs;
        }
        
    }
}
