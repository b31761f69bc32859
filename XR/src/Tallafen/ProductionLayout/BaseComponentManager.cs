/*
 * Keeps the registry of placed CAD components and scenery for a production layout. It hands out
 * instance ids and parents each loaded mesh under a named station transform beneath this object.
 * It places each mesh from its stored position strings, and later reads the scene back into layout
 * records for saving. Add and AddFixedAssembly fill the shared dictionaries, Remove takes entries
 * out again, and GetUpdatedLayout gathers the save payload from GetUpdatedLayoutComponents, the
 * disassembly lists and other managers. The id counter, loaded-file reference counts and
 * recent-files list are shared state that these calls keep in step. An abstract undo action for
 * moves sits beside the manager.
 */
using System.Collections.Generic;
using Solrelia.SwapComponent;
using UnityEngine;
using DalriRa;
using XR.CADLoad;
using XR.External;
using XR.Utility;
using Solrelia.PathAnalysis;
using MeshLineRenderer;

namespace Tallafen.ProductionLayout {
    /// <summary>
    /// Abstract Unity component whose subclasses supply Awake; all placed meshes end up as
    /// descendants of this object's transform, so its position and scale act as the floor level and
    /// world scale of the layout.
    /// </summary>
    public abstract class BaseComponentManager : MonoBehaviour {
        /// <summary>
        /// Station name used whenever a layout component has no station; GetStation also maps null
        /// or empty names to it.
        /// </summary>
        public const string DEFAULT_STATION = "<default>";
        /// <summary>
        /// Upper bound on the recent-files list; Add drops the oldest entry before inserting a new
        /// one once this many are held.
        /// </summary>
        private const int RECENTS_MAX_COUNT = 18;

        /// <summary>
        /// Static instance reference enforcing singleton
        /// </summary>
        public static ComponentManager Instance { get; protected set; }
        /// <summary>
        /// Raised by AddComponent with the new id, only when the id was not already registered; Add
        /// and AssignComponentInstance do not raise it.
        /// </summary>
        public System.Action<int> NewComponentInstanceAdded;
        /// <summary>
        /// Raised only through NotifyComponentInstanceIsTrackingStateChanged, which passes the
        /// instance and its new tracking flag.
        /// </summary>
        public System.Action<ComponentInstance, bool> ComponentInstanceIsTrackingStateChanged;
        /// <summary>
        /// Each concrete manager must implement Unity's Awake; the protected setter of Instance is
        /// open to it there.
        /// </summary>
        protected abstract void Awake();

        /// <summary>
        /// Component instances keyed by instance id; scenery ids live in _sceneryInstances instead,
        /// so lookups that accept both kinds check the two dictionaries in turn.
        /// </summary>
        private readonly Dictionary<int, ComponentInstance> _instances = new Dictionary<int, ComponentInstance>();
        /// <summary>
        /// Scenery assemblies keyed by instance id, filled by Add for scenery-type layouts and by
        /// AddFixedAssembly; Clear leaves this intact.
        /// </summary>
        private readonly Dictionary<int, SceneryAssembly> _sceneryInstances = new Dictionary<int, SceneryAssembly>();
        /// <summary>
        /// Layout record for each placed container object, keyed by the container GameObject; this
        /// is the source GetUpdatedLayoutComponents walks when saving.
        /// </summary>
        private readonly Dictionary<GameObject, LayoutComponent> _components = new Dictionary<GameObject, LayoutComponent>();
        /// <summary>
        /// Station transforms created lazily by GetStation, keyed by station name.
        /// </summary>
        private readonly Dictionary<string, Transform> _stations = new Dictionary<string, Transform>();
        /// <summary>
        /// Reference count of placed containers per CAD file; the entry disappears when its count
        /// would drop from 1 to 0.
        /// </summary>
        private readonly Dictionary<CADFile, int> _loadedFiles = new Dictionary<CADFile, int>();
        /// <summary>
        /// Most recently placed CAD files, newest first, never longer than RECENTS_MAX_COUNT.
        /// </summary>
        private readonly List<CADFile> _recentFiles = new List<CADFile>();
        /// <summary>
        /// Positions that Add derived from a GlobalPosition, keyed by the layout component's
        /// InstanceID and stored in the same string form written to Position.
        /// </summary>
        readonly Dictionary<int, string> _calculatedComponentPositions = new Dictionary<int, string>();
        /// <summary>
        /// Parts of a disassembled scenery keyed by the scenery instance id; key 0 is treated as
        /// the base scenery by the root-disassembly helpers, and Clear does not empty it.
        /// </summary>
        private Dictionary<int, List<ComponentInstance>> _disassembledSceneryInstances = new Dictionary<int, List<ComponentInstance>>();
        /// <summary>
        /// Layout records as first loaded, keyed by instance id; GetUpdatedLayoutComponents
        /// compares the live transform against them to decide Moved or Unchanged.
        /// </summary>
        private readonly Dictionary<int, LayoutComponent> _initialComponentStates = new Dictionary<int, LayoutComponent>();
        /// <summary>
        /// Returns a fresh array of the dictionary keys, so callers cannot alter the reference
        /// counts through it.
        /// </summary>
        public CADFile[] LoadedFiles => new List<CADFile>(_loadedFiles.Keys).ToArray();
        public CADFile[] RecentFiles => _recentFiles.ToArray();
        public GameObject FirstScenery { get; private set; }
        /// <summary>
        /// Manager's local height, used by Add in table-top mode to lift positions onto the floor.
        /// </summary>
        public float FloorLevel => transform.localPosition.y;
        /// <summary>
        /// Uniform scale is assumed, so only the x component of the local scale is read.
        /// </summary>
        public float WorldScale => transform.localScale.x;
        public Vector3 SceneryOffset => _sceneryOffset;
        public  Transform DefaultStation => GetStation(DEFAULT_STATION);
        /// <summary>
        /// Set true whenever scenery is added or removed and reset by LoadedSceneryFiles, so any
        /// call to that method or to IsSceneryAlreadyLoaded clears it.
        /// </summary>
        public bool SceneryCollectionChanged => _loadedSceneryChangedSinceDisplay;
        public Dictionary<int, string> CalculatedComponentPositions => _calculatedComponentPositions;

        /// <summary>
        /// Next id to hand out; every path that registers an explicit id raises it to that id plus
        /// one, so it only grows until Clear sets it back to 0.
        /// </summary>
        private int _nextInstanceID;

        private Vector3 _sceneryOffset=Vector3.zero;
        private bool _loadedSceneryChangedSinceDisplay = true;

        #region Public Methods

        /// <summary>
        /// Scenery and disassembled scenery are not reset here, so scenery ids remain after a
        /// clear; the computed positions go with the components they were computed for.
        /// </summary>
        public void Clear() {
            _instances.Clear();
            _calculatedComponentPositions.Clear();
            _components.Clear();
            _stations.Clear();
            _loadedFiles.Clear();
            _recentFiles.Clear();
            _initialComponentStates.Clear();
            // After this AssignComponentInstance starts again at id 0.
            _nextInstanceID = 0;
        }

        public int CurrentInstanceId() {
            // Returns the id the next AssignComponentInstance call would hand out, without
            // reserving it.
            return _nextInstanceID;
        }

        public void AddComponent(int instanceId, ComponentInstance component) {
            // A duplicate id is ignored silently: the first registration stays and no event fires.
            if (_instances.ContainsKey(instanceId)) {
                return;
            }

            _instances.Add(instanceId, component);
            // Keeps the counter ahead of explicit ids, e.g. adding id 7 while the counter is 3
            // sets it to 8, and a later id 2 leaves it at 8.
            if (instanceId >= _nextInstanceID) {
                _nextInstanceID = instanceId + 1;
            }
            if (NewComponentInstanceAdded != null) {
                NewComponentInstanceAdded(instanceId);
            }
        }

        public void AddDisassembledScenery(int sceneryInstance, ComponentInstance component) {
            // Appends to the list of this scenery, creating the list on first use; the same
            // instance can be appended twice, as no duplicate check is made.
            if (_disassembledSceneryInstances.ContainsKey(sceneryInstance)) {
                _disassembledSceneryInstances[sceneryInstance].Add(component);
            }
            else {
                _disassembledSceneryInstances.Add(sceneryInstance, new List<ComponentInstance>() { component });
            }
        }

        public int AssignComponentInstance(ComponentInstance component) {
            // Post-increment: the current counter value becomes this instance's id and the counter
            // moves past it; no NewComponentInstanceAdded event is raised.
            int instanceId = _nextInstanceID++;
            _instances.Add(instanceId, component);
            return instanceId;
        }

        public MeshNodeViewModel GetMeshNodeForInstance(int instanceId) {
            // Components are searched before scenery, and GetComponentInChildren also looks at the
            // object itself, so a view model on the container wins over one on a child.
            if (_instances.ContainsKey(instanceId)) {
                return _instances[instanceId].GetComponentInChildren<MeshNodeViewModel>();
            }
            if (_sceneryInstances.ContainsKey(instanceId)) {
                return _sceneryInstances[instanceId].GetComponentInChildren<MeshNodeViewModel>();
            }
            // Only this lookup and GetSceneryForInstance log a warning on a miss;
            // GetComponentForInstance returns null silently.
            Debug.LogWarningFormat("Could not find a component/scenery for instance ID: {0}", instanceId);
            return null;
        }

        public ComponentInstance GetComponentForInstance(int instanceId) {
            if (_instances.ContainsKey(instanceId)) {
                return _instances[instanceId];
            }
            return null;
        }

        public SceneryAssembly GetSceneryForInstance(int instanceId) {
            if (_sceneryInstances.ContainsKey(instanceId)) {
                return _sceneryInstances[instanceId];
            }
            Debug.LogWarningFormat("Could not find a scenery for instance ID: {0}", instanceId);
            return null;
        }

        public int GetInstanceForGameObject(GameObject gameObject) {
            // GetComponent only inspects this object, not its children or parents, and each search
            // is a linear scan comparing references.
            var component = gameObject.GetComponent<ComponentInstance>();
            if (component != null) {
                foreach(var pair in _instances) {
                    if (pair.Value == component) {
                        return pair.Key;
                    }
                }
            }
            // Scenery containers created by Add carry both a SceneryAssembly and a
            // ComponentInstance, but only the scenery dictionary holds them, so they are found
            // here after the first search misses.
            var sceneryAssembly = gameObject.GetComponent<SceneryAssembly>();
            if (sceneryAssembly != null) {
                foreach (var pair in _sceneryInstances) {
                    if (pair.Value == sceneryAssembly) {
                        return pair.Key;
                    }
                }
            }
            // -1 means the object is registered neither as a component nor as scenery.
            return -1;
        }

        public GameObject GetGameObjectForLayoutComponent(LayoutComponent layoutComponent)
        {
            // Linear search by reference; returns the first key mapped to this layout record, or
            // null.
            foreach (var pair in _components)
            {
                if (pair.Value == layoutComponent)
                {
                    return pair.Key;
                }
            }

            return null;
        }

        public CADFile[] LoadedSceneryFiles() {
            var scenery = new CADFile[_sceneryInstances.Count];
            var count = 0;
            // Array order follows the dictionary's enumeration order, not load order.
            foreach(var sceneryInstance in _sceneryInstances.Values) {
                scenery[count++] = sceneryInstance.CadFile;
            }
            // Reading the list counts as displaying it, which is why the change flag is cleared
            // here.
            _loadedSceneryChangedSinceDisplay = false;
            return scenery;
        }

        public bool IsSceneryAlreadyLoaded(System.Guid cadFileGuid) {
            // Goes through LoadedSceneryFiles, so this check also clears the scenery-changed flag.
            foreach (var cad in LoadedSceneryFiles()) {
                if (cad.Id == cadFileGuid) {
                    return true;
                }
            }
            return false;
        }

        public virtual void Add(GameObject meshContainer, CADFile cadfile, LayoutComponent componentLayout, int instanceId, bool isRepositioned) {
            // Rejects an id already used by a component before anything is touched, including the
            // container's name.
            if (_instances.ContainsKey(instanceId)) {
                Debug.LogErrorFormat("Invalid component instance ID {0} already used {1}!", instanceId, _instances[instanceId].ModelId);
                return;
            }
            if (instanceId >= _nextInstanceID) {
                _nextInstanceID = instanceId + 1;
            }
            // The container is renamed to the CAD file name before the scenery or placement steps
            // run.
            meshContainer.name = cadfile.Name;
            // Handle scenery
            if (componentLayout.Type == LayoutComponent.ComponentType.Scenery) {
                var sceneryAssembly = meshContainer.AddComponent<SceneryAssembly>();
                sceneryAssembly.Initialise(cadfile, instanceId, meshContainer.name);
                _sceneryInstances.Add(instanceId, sceneryAssembly);
                _loadedSceneryChangedSinceDisplay = true;
            }
            else {
                //Find our mesh node to move to zero
                Transform meshContainerTransform;
                // When the file has a real Guid and the container has children, the first child
                // holds the mesh; otherwise the container itself does.
                if (meshContainer.transform.childCount > 0 && cadfile.Id != System.Guid.Empty) {
                    meshContainerTransform = meshContainer.transform.GetChild(0);
                }
                else {
                    meshContainerTransform = meshContainer.transform;
                }

                // Added special case handling for MeshNodeViewModel being on the child instead of the actual instance container
                if (meshContainerTransform.GetComponent<MeshNodeViewModel>() == null
                    && meshContainer.transform.childCount > 0 && meshContainer.transform.GetChild(0).GetComponent<MeshNodeViewModel>() != null) {
                    meshContainerTransform = meshContainer.transform.GetChild(0);
                }

                MeshNodeViewModel meshNode = meshContainerTransform.GetComponent<MeshNodeViewModel>();
                if (meshNode) {
                    // Shifts the mesh so its centre sits on the container origin, e.g. CentreR
                    // (1,0,2) at scale 0.5 gives localPosition (-0.5,0,-1).
                    meshContainerTransform.localPosition = -meshNode.CentreR * meshContainerTransform.localScale.x;
                }
            }

            // Skip placing component in workspace as we can't find it in the level!
            if (!(componentLayout is LayoutComponentPointCloud)) {
                // Place in correct station
                if (string.IsNullOrEmpty(componentLayout.Station)) {
                    // The default station is written back into the layout record, so it is saved
                    // with an explicit station from then on.
                    componentLayout.Station = DEFAULT_STATION;
                }
                // worldPositionStays is false, so the container keeps its local values and
                // inherits the station's and manager's transform.
                meshContainer.transform.SetParent(GetStation(componentLayout.Station), false);

                // Use entire scale path
                if (transform.localScale != Vector3.one) {
                    // With a scaled manager the container's own scale is reset to one so the whole
                    // scale comes from the manager through the station.
                    meshContainer.transform.localScale = Vector3.one;
                }

                if (!string.IsNullOrEmpty(componentLayout.Orientation)) {
                    // A stored orientation string wins; only when it is empty is the CAD file's
                    // axis rotation used, matching the initial scenery load.
                    meshContainer.transform.localRotation = Quaternion.Euler(componentLayout.Orientation.ToEuler());
                }
                else {
                    // If we have no orientation, set exactly the same as initial scenery load
                    meshContainer.transform.localRotation = cadfile.AxisRotation;
                }

                // Place at correct position in scene if valid.
                if (string.IsNullOrEmpty(componentLayout.Position) && !string.IsNullOrEmpty(componentLayout.GlobalPosition))
                {
                    // The container is zeroed first so the child offset subtracted below is
                    // measured from the station origin.
                    meshContainer.transform.localPosition = Vector3.zero;
                    Vector3 position = componentLayout.GlobalPosition.ToVector3();
                    // Global positions are in CAD units; multiplying by the base file's UnitScale
                    // gives scene units, e.g. (1000,0,0) at 0.001 becomes (1,0,0).
                    position *= ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;

                    if(ProductionLayoutManager.Instance.LayoutSource != LayoutSourceType.ExtractTopLevelUtility) //Do not rotate project utilities, they are saved with a rotation applied already
                        position = cadfile.AxisRotation * position;

                    // TransformPoint applies the manager's position, rotation and scale, and the
                    // scenery offset is then added as in AddFixedAssembly.
                    position = transform.TransformPoint(position);
                    position += SceneryOffset;

                    // Subtracts the world point of the first child so that child, rather than the
                    // container origin, lands on the global position; this step reads GetChild(0)
                    // of the container.
                    position -= meshContainer.transform.TransformPoint(meshContainer.transform.GetChild(0).localPosition);

                    // The derived value becomes the stored Position, so the branch below places
                    // the container from it like any saved position.
                    componentLayout.Position = position.ToFullString();
                    // Dictionary.Add throws if the same InstanceID has already been calculated, so
                    // each layout component can take this path once until the manager is cleared.
                    _calculatedComponentPositions.Add(componentLayout.InstanceID, componentLayout.Position);
                }
                // In table-top mode a stored position is scaled by the manager's x scale and
                // raised by its local height, e.g. (10,0,5) at scale 0.1 and height 0.8 gives
                // (1,0.8,0.5); otherwise it is used as a world position directly.
                if (!string.IsNullOrEmpty(componentLayout.Position)) {
                    Vector3 position = componentLayout.Position.ToVector3();
                    if (LayoutBehaviour.Instance.IsTableTop) {
                        position *= transform.localScale.x;
                        position += new Vector3(0f, transform.localPosition.y, 0f);
                    }
                    meshContainer.transform.position = position;
                }
                else {
                    // With no position at all the container goes to the world origin.
                    meshContainer.transform.position = Vector3.zero;
                }
            }

            var newInstance = meshContainer.AddComponent<ComponentInstance>();
            newInstance.SetOriginalRotation(cadfile.AxisRotation);
            newInstance.SetReferences(instanceId, cadfile.Id, cadfile);
            // Records the station, or the existing parent for point clouds, as the parent to
            // return to.
            newInstance.OriginalParentTransform = meshContainer.transform.parent;

            // Only repositioned components have their transform pushed through the instance's
            // UpdateTransform.
            if (isRepositioned) {
                newInstance.UpdateTransform();
            }

            // Counts the file as loaded once more and moves it to the front of the recent list.
            if (cadfile != null) {
                AddToLoadedFilesDict(cadfile);
                if (_recentFiles.Contains(cadfile)) {
                    // An entry already at index 0 is left in place; any other position is moved to
                    // the front.
                    if (_recentFiles.IndexOf(cadfile) > 0) {
                        _recentFiles.Remove(cadfile);
                        _recentFiles.Insert(0, cadfile);
                    }
                }
                else {
                    // Want to trim down recents at this point.
                    if (_recentFiles.Count == RECENTS_MAX_COUNT) {
                        // remove the last one
                        _recentFiles.RemoveAt(RECENTS_MAX_COUNT - 1);
                    }
                    _recentFiles.Insert(0, cadfile);
                }
            }

            // Dictionary.Add throws if this container is already registered, so each GameObject
            // can be added once.
            _components.Add(meshContainer, componentLayout);
            
            // Only a multi-user presenter reports bounds; the view-model lookup repeats the one in
            // the non-scenery branch, because that one does not run for scenery.
            if(MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter) {
                // Fix for root assembly component having MeshNodeViewModel not on itself.
                Transform meshContainerTransform;
                if (meshContainer.transform.childCount > 0 && cadfile.Id != System.Guid.Empty) {
                    meshContainerTransform = meshContainer.transform.GetChild(0);
                }
                else {
                    meshContainerTransform = meshContainer.transform;
                }

                // Added special case handling for MeshNodeViewModel being on the child instead of the actual instance container
                if (meshContainerTransform.GetComponent<MeshNodeViewModel>() == null
                    && meshContainer.transform.childCount > 0 && meshContainer.transform.GetChild(0).GetComponent<MeshNodeViewModel>() != null) {
                    meshContainerTransform = meshContainer.transform.GetChild(0);
                }

                MeshNodeViewModel meshNode = meshContainerTransform.GetComponent<MeshNodeViewModel>();
                ILayoutActionListener layoutActionListener = ApplicationManager.Instance.LayoutActionListener;
                if (layoutActionListener != null && meshNode)
                {
                    // Sends the renderer half-extents scaled by the view model's lossy x scale, so
                    // the listener receives them in world units.
                    layoutActionListener.MissingComponentBounds(instanceId, meshNode.RendererBounds.extents * meshNode.transform.lossyScale.x);
                }
            }
        }

        public void SetSceneryOffset(Vector3 position) {
            // Only stores the offset; it affects later AddFixedAssembly origins, GlobalPosition
            // conversions in Add and global positions written on save, but moves nothing already
            // placed.
            _sceneryOffset = position;
            return;
        }

        /// <summary>
        /// Registers fixed scenery under its own origin object; the id goes into the scenery
        /// dictionary only, never into _instances.
        /// </summary>
        public virtual void AddFixedAssembly(CADFile cadfile, int instanceId, GameObject meshContainer, bool storeLayout = true, LayoutComponent sceneryLayout = null, int[] guideRefs = null, CADAssembly assembly = null) {
            if (instanceId >= _nextInstanceID) {
                _nextInstanceID = instanceId + 1;
            }

            // The first fixed assembly ever added stays as FirstScenery; Clear does not reset it.
            if (FirstScenery == null) {
                FirstScenery = meshContainer;
            }

            GameObject originContainer = new GameObject(meshContainer.name + "_FixedOrigin");
            var station = originContainer.transform;
            // The offset is set before parenting with worldPositionStays false, so it becomes the
            // origin's local position under the default station.
            station.position = _sceneryOffset;
            station.SetParent(GetStation(DEFAULT_STATION), false);

            // The mesh container keeps its local transform relative to the offset origin.
            meshContainer.transform.SetParent(station, false);

            var sceneryAssembly = meshContainer.AddComponent<SceneryAssembly>();
            sceneryAssembly.Initialise(cadfile, instanceId, meshContainer.name);
            _sceneryInstances.Add(instanceId, sceneryAssembly);
            _loadedSceneryChangedSinceDisplay = true;

            // A supplied sceneryLayout is stored as given; otherwise a New scenery record is built
            // from the container's local position, as a slice-file record when the CAD file has a
            // base model.
            if (storeLayout) {
                if(cadfile.BaseModelCADFile != null) {
                    _components.Add(meshContainer, sceneryLayout == null ? 
                        new LayoutComponentSliceFile {
                            Name = meshContainer.name,
                            Station = DEFAULT_STATION,
                            Type = LayoutComponent.ComponentType.Scenery,
                            Status = LayoutComponent.ComponentStatus.New,
                            Position = meshContainer.transform.localPosition.ToFullString(),
                            GUID = cadfile.Id,
                            BaseModelGUID = cadfile.BaseModelCADFile.Id
                        } : sceneryLayout);
                    // Returns so the plain record below is not added as well, which would throw on
                    // the duplicate key.
                    return;
                }
                _components.Add(meshContainer, sceneryLayout == null ?
                new LayoutComponent {
                    Name = meshContainer.name,
                    Station = DEFAULT_STATION,
                    Type = LayoutComponent.ComponentType.Scenery,
                    Status = LayoutComponent.ComponentStatus.New,
                    Position = meshContainer.transform.localPosition.ToFullString(),
                    GUID = cadfile.Id
                } : sceneryLayout);
            }
        }

        public virtual void Remove(int instanceId, GameObject instance) {
            // Does nothing unless the container is registered in _components, so scenery entries
            // added without a stored layout are not removed here.
            if (_components.ContainsKey(instance)) {

                // The CAD file is looked up from the layout GUID before the record is dropped, for
                // the reference-count decrement at the end.
                var cadfile = LibraryManager.Instance.GetCADFileFromGUID(_components[instance].GUID);

                _components.Remove(instance);

                try {
                    // Detaches the container from its station; any exception is swallowed so
                    // removal still completes, and the object itself is not destroyed.
                    instance.transform.SetParent(null);
                } catch {
                    //Non fatal error, prevent crash
                }

                // GetComponentsInChildren includes the container itself, so its own instance and
                // any nested instances are unregistered together.
                var instances = instance.GetComponentsInChildren<ComponentInstance>();
                if (instances.Length != 0) {
                    foreach (var child in instances) {
                        int childInstanceId = child.InstanceId;
                        // Children with a non-negative id or an alternative model are removed from
                        // the registry, and only when their id is present.
                        if (child.AlternativeComponentModel != null || childInstanceId > -1) {
                            if (_instances.ContainsKey(childInstanceId)) {
                                _instances.Remove(childInstanceId);
                            }
                        }
                    }
                }

                // Remove from scenery if applicable
                if (_sceneryInstances.ContainsKey(instanceId)) {
                    _sceneryInstances.Remove(instanceId);
                    _loadedSceneryChangedSinceDisplay = true;
                }

                RemoveFromLoadedFilesDict(cadfile);
            }
        }

        private void AddToLoadedFilesDict(CADFile file) {
            if (file == null) {
                Debug.LogError("In AddToLoadedFilesDict, cadfile was null");
                return;
            }
            // In paged mode equal files may arrive as different objects, so matches are made by Id
            // and counted under the first object stored; otherwise dictionary key equality is
            // used.
            if (LibraryManager.Instance.IsPagedMode) {
                foreach (var loadedFile in _loadedFiles) {
                    if (loadedFile.Key.Id == file.Id) {
                        // Returning right after changing the value ends the enumeration before the
                        // changed dictionary is read again.
                        _loadedFiles[loadedFile.Key]++;
                        return;
                    }
                }
                // Reached only when no stored file has this Id.
                _loadedFiles.Add(file, 1);
            } else {
                if (!_loadedFiles.ContainsKey(file)) {
                        _loadedFiles.Add(file, 1);
                } else {
                    _loadedFiles[file]++;
                }
            }
        }

        private void RemoveFromLoadedFilesDict(CADFile file) {
            if (file == null) {
                Debug.LogWarning("In RemoveFromLoadedFilesDict, cadfile was null");
                return;
            }
            if (LibraryManager.Instance.IsPagedMode) {
                foreach (var loadedFile in _loadedFiles) {
                    if (loadedFile.Key.Id == file.Id) {
                        // A count of 1 removes the entry instead of leaving 0, so LoadedFiles
                        // lists only files still placed.
                        if (_loadedFiles[loadedFile.Key] == 1) {
                            _loadedFiles.Remove(loadedFile.Key);
                        } else {
                            _loadedFiles[loadedFile.Key]--;
                        }
                        // Returning at once is what allows the removal inside the foreach without
                        // enumerating further.
                        return;
                    }
                }
            } else {
                // Removing a file that is not counted is a no-op.
                if(_loadedFiles.ContainsKey(file)) {
                    if (_loadedFiles[file] == 1) {
                        _loadedFiles.Remove(file);
                    } else {
                        _loadedFiles[file]--;
                    }
                }
            }
        }

        public bool HasInstance(int instanceId) {
            // True for ids in either registry, unlike HasSceneryInstance and
            // GetComponentForInstance.
            return _instances.ContainsKey(instanceId) || _sceneryInstances.ContainsKey(instanceId);
        }

        public bool HasSceneryInstance(int instanceId) {
            return _sceneryInstances.ContainsKey(instanceId);
        }

        public LayoutComponent GetLayoutData(GameObject instance) {
            if (_components.ContainsKey(instance)) {
                return _components[instance];
            }
            return null;
        }

        /// <summary>
        /// Only component ids resolve; scenery ids return null even when their container has a
        /// layout record.
        /// </summary>
        public LayoutComponent GetLayoutDataById(int instanceId) {
            if (_instances.ContainsKey(instanceId)) {
                return GetLayoutData(_instances[instanceId].gameObject);
            }
            return null;
        }

        public LayoutComponent[] GetUpdatedLayoutComponents() {
            // Sized for every record; entries skipped below leave a gap at the end that is trimmed
            // before returning.
            LayoutComponent[] components = new LayoutComponent[_components.Count];
            LayoutComponent component;
            int count = 0;
            int invalidComponentCount = 0;
            foreach (KeyValuePair<GameObject, LayoutComponent> pair in _components) {
                component = pair.Value;
                LayoutComponentPoseable poseableComponent = component as LayoutComponentPoseable;
                // TryGetComponent only checks the container itself for an alternative model.
                bool isSet = pair.Key.TryGetComponent(out AlternativeComponentModel altModel);
                
                // Do not save alt components as they will also increment the IDs on save
                if ((component.GUID == default(System.Guid) && poseableComponent == null) || isSet) {
                    invalidComponentCount++;
                    continue;
                }
                var instance = pair.Key.GetComponentInChildren<ComponentInstance>();
                // Recovers the id from the container via a reverse search; -1 results when the
                // container has neither a registered instance nor scenery.
                var instanceId = GetInstanceForGameObject(GetGameObjectForLayoutComponent(component));
                component.InstanceID = instanceId;
                // With a stored initial state the status is recomputed: any difference in world
                // position or orientation string from the loaded state makes it Moved, otherwise
                // Unchanged.
                if (_initialComponentStates.ContainsKey(instanceId)) {
                    component.UniqueOccurrenceID = _initialComponentStates[instanceId].UniqueOccurrenceID;
                    if (_initialComponentStates[instanceId].Position.ToVector3() != pair.Key.transform.position ||
                        _initialComponentStates[instanceId].Orientation != pair.Key.transform.eulerAngles.ToMatrix()) {
                        component.Status = LayoutComponent.ComponentStatus.Moved;
                    } else {
                        component.Status = LayoutComponent.ComponentStatus.Unchanged;
                    }
                }
                // Only Unchanged or Moved records are refreshed from the live world transform;
                // records with another status keep their stored Position and Orientation.
                if (component.Status == LayoutComponent.ComponentStatus.Unchanged || component.Status == LayoutComponent.ComponentStatus.Moved) {
                    // We should always update position and orientation in the file when saving in case a parent has moved
                    component.Position = pair.Key.transform.position.ToFullString();
                    component.Orientation = pair.Key.transform.eulerAngles.ToMatrix();
                            
                    if (PreferenceManager.Instance.SetLayoutGlobalPositions) {
                        // Reverses Add's GlobalPosition conversion: the first child's world point,
                        // minus the scenery offset, into manager space, undoing the instance's
                        // original rotation, then divided by UnitScale back to CAD units.
                        Vector3 globalPos = pair.Key.transform.TransformPoint(pair.Key.transform.GetChild(0).localPosition);
                        globalPos -= _sceneryOffset;
                        globalPos = transform.InverseTransformPoint(globalPos);

                        if (instance == null) {
                            // A container without any instance gets one ensured on its first child
                            // so the original rotation can be read.
                            instance = ComponentInstance.EnsureComponentInstance(pair.Key.transform.GetChild(0).gameObject, pair.Key.transform);
                        }
                        globalPos = Quaternion.Inverse(instance.OriginalRotation) * globalPos;
                        globalPos /= ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;

                        component.GlobalPosition = globalPos.ToFullString();
                    }
                }

                // Only scenery with recorded disassembly writes parts, and the part list is
                // rebuilt from scratch on each save.
                if (component.Type == LayoutComponent.ComponentType.Scenery &&
                    _disassembledSceneryInstances.ContainsKey(instanceId)) {
                    var sceneryAssembly = GetSceneryForInstance(instanceId);
                    component.DisassembledSceneryParts = new List<DisassembledSceneryStruct>();

                    for (int i = 0; i < _disassembledSceneryInstances[instanceId].Count; i++) {
                        // Skip root, as it will be created from base scenery load
                        // Only save instances that have been deleted, moved or have child actions such as material replacement
                        if (_disassembledSceneryInstances[instanceId][i].ShouldComponentBeSaved()) {
                            // Parts directly under the assembly keep their local position; deeper
                            // parts are divided by the assembly file's UnitScale to return to CAD
                            // units.
                            float unitScale = _disassembledSceneryInstances[instanceId][i].transform.parent != sceneryAssembly.transform ?
                                sceneryAssembly.CadFile.UnitScale : 1.0f;

                            component.DisassembledSceneryParts.Add(new DisassembledSceneryStruct() {
                                InstanceID = _disassembledSceneryInstances[instanceId][i].InstanceId,
                                Name = _disassembledSceneryInstances[instanceId][i].FullPath,
                                Position = (_disassembledSceneryInstances[instanceId][i].transform.localPosition / unitScale).ToFullString(),
                                Orientation = _disassembledSceneryInstances[instanceId][i].transform.localEulerAngles.ToMatrix()
                            });
                        }
                    }
                }
                // Kept records fill the array from index 0 without gaps, which the trimming copy
                // below relies on.
                components[count++] = component;
            }
            if (invalidComponentCount == 0) {
                return components;
            }
            // E.g. 5 records with 2 skipped yield an array of the first 3 filled slots.
            var reducedComponents = new LayoutComponent[_components.Count - invalidComponentCount];
            System.Array.Copy(components, 0, reducedComponents, 0, _components.Count - invalidComponentCount);
            return reducedComponents;
        }

        public bool HasRootModelDisassemblyOccurred() {
            if (_disassembledSceneryInstances == null || _disassembledSceneryInstances.Count == 0) {
                return false;
            }

            // Id 0 is read as the base scenery; its part with InstanceId 0 is skipped, so only
            // movement of other parts counts.
            if (_disassembledSceneryInstances.ContainsKey(0)) {
                for (int i = 0; i < _disassembledSceneryInstances[0].Count; i++) {
                    if (_disassembledSceneryInstances[0][i].InstanceId == 0) {
                        continue;
                    }
                    if (_disassembledSceneryInstances[0][i].HasComponentMoved()) {
                        return true;
                    }
                }
            }

            return false;
        }

        public List<DisassembledSceneryStruct> GetBaseDisassembledSceneryParts() {
            List<DisassembledSceneryStruct> disassembledSceneryParts = new List<DisassembledSceneryStruct>();
            // Returns null when nothing has been disassembled, but an empty list when disassembly
            // exists only for other scenery.
            if (_disassembledSceneryInstances == null || _disassembledSceneryInstances.Count == 0) {
                return null;
            }

            if (_disassembledSceneryInstances.ContainsKey(0)) {
                // The unit scale comes from the SceneryAssembly above the first recorded part.
                var sceneryAssembly = _disassembledSceneryInstances[0][0].transform.GetComponentInParent<SceneryAssembly>();
                float unitScale = sceneryAssembly.CadFile.UnitScale;

                for (int i = 0; i < _disassembledSceneryInstances[0].Count; i++) {
                    // Skip root, as it will be created from base scenery load
                    // Only save instances that have been deleted, moved or have child actions such as material replacement as well as ones with position data
                    if (_disassembledSceneryInstances[0][i].ShouldComponentBeSaved()) {
                        // Same scale rule as for other scenery: direct children keep their local
                        // position, deeper parts are divided by UnitScale.
                        float childUnitScale = _disassembledSceneryInstances[0][i].transform.parent == sceneryAssembly.transform ? 1.0f : unitScale;

                        disassembledSceneryParts.Add(new DisassembledSceneryStruct() {
                            InstanceID = _disassembledSceneryInstances[0][i].InstanceId,
                            Name = _disassembledSceneryInstances[0][i].FullPath,
                            Position = (_disassembledSceneryInstances[0][i].transform.localPosition / childUnitScale).ToFullString(),
                            Orientation = _disassembledSceneryInstances[0][i].transform.localEulerAngles.ToMatrix()
                        });
                    }
                }
            }

            return disassembledSceneryParts;
        }

        public List<ComponentInstance> GetBaseDisassembledSceneryInstances() {
            if (_disassembledSceneryInstances.ContainsKey(0)) {
                // Returns the stored list itself, so changes made by the caller alter the
                // manager's disassembly record.
                return _disassembledSceneryInstances[0];
            }
            return null;
        }

        public LayoutCaldedorComponent GetUpdatedCaldedorComponent()
        {
            LayoutCaldedorComponent layoutCaldedorComponent = null;
            // Null unless the Caldedor manager exists and has a project open.
            if (CaldedorManager.Instance != null && CaldedorManager.Instance.CaldedorProjectOpen)
            {
                layoutCaldedorComponent = new LayoutCaldedorComponent();
                layoutCaldedorComponent.CaldedorProjectID = CaldedorManager.Instance.OpenCaldedorProjectID;
            }
            return layoutCaldedorComponent;
        }

        public List<PathAnalysisDefinition> GetPathAnalysisDefinitions() {
            List<PathAnalysisDefinition> pathAnalysisDefinitions = null;
            // Null when no path-analysis manager exists, which GetUpdatedLayout checks before
            // looking for linked components.
            if(PathAnalysisManager.Instance != null) {
                pathAnalysisDefinitions = PathAnalysisManager.Instance.GetDefinitionsToSaveToLayout();
            }

            return pathAnalysisDefinitions;
        }

        public object[] GetUpdatedLayout() {
            List<ComponentInstance> usedComponents = new List<ComponentInstance>();
            List<PathAnalysisDefinition> pathAnalysisDefinitions = GetPathAnalysisDefinitions();
            
            // Find components used in model cuts
            if(pathAnalysisDefinitions != null) {
                foreach (PathAnalysisDefinition analysis in pathAnalysisDefinitions) {
                    // Collects component instances linked by component-tracking paths.
                    foreach (Path path in analysis.Paths) {
                        if (path.TrackedObjectType == TrackedObjectType.Component && path.LinkedComponentInstance != null) {
                            usedComponents.Add(path.LinkedComponentInstance);
                        }
                    }
                }
            }

            // Force component save on instances with active model cuts
            foreach (ComponentInstance usedComponent in usedComponents) {
                // The flags are set before the payload below is built, so the save calls that
                // follow see them; they are not reset here.
                usedComponent.ForceComponentSave = true;
            }

            // Callers read the payload by position: base disassembled parts, layout records,
            // Caldedor record, path definitions, then tool lines.
            return new object[] {
                GetBaseDisassembledSceneryParts(),
                GetUpdatedLayoutComponents(),
                GetUpdatedCaldedorComponent(),
                pathAnalysisDefinitions,
                DrawMeshLineManager.Instance.SaveToolLinesToLayout()
            };
        }

        public List<ComponentInstance> GetComponentInstances() {
            var compInst = new List<ComponentInstance>();
            // Returns a new list, so callers can change it without touching the registry.
            compInst.AddRange(_instances.Values);
            return compInst;
        }

        public List<ComponentInstance> GetMatchingComponentInstances(ComponentInstance componentInstance) {
            // Matches other registered instances by CAD file Id, skipping the given instance and
            // any carrying an alternative model.
            var sourceCadFile = componentInstance.CADFile;

            var compInst = new List<ComponentInstance>();

            foreach (var pair in _instances) {
                    if (pair.Value == componentInstance) {
                        continue;
                    }

                    if ( pair.Value.CADFile != null &&
                        pair.Value.CADFile.Id == sourceCadFile.Id  && pair.Value.GetComponent<AlternativeComponentModel>()==false) {
                            compInst.Add(pair.Value);
                    }
            }

            return compInst;
        }

        public void SetSaveAsNewComponentStatus() {
            foreach (KeyValuePair<GameObject, LayoutComponent> pair in _components) {
                // Marks every stored record New; GetUpdatedLayoutComponents still recomputes
                // status for records that have an initial state.
                pair.Value.Status = LayoutComponent.ComponentStatus.New;
            }
        }

        public void AddInitialComponentState(int index, LayoutComponent component) {
            // Keyed by instance id as GetUpdatedLayoutComponents reads it; Dictionary.Add throws
            // if the same index is added twice.
            _initialComponentStates.Add(index, component);
        }

        public Dictionary<int, LayoutComponent> GetInitialComponentStates() {
            // Returns the stored dictionary itself, not a copy.
            return _initialComponentStates;
        }

        public void NotifyComponentInstanceIsTrackingStateChanged(ComponentInstance component, bool isTracking)
        {
            if (ComponentInstanceIsTrackingStateChanged != null)
            {
                ComponentInstanceIsTrackingStateChanged(component, isTracking);
            }
        }

        #endregion

        #region Implementation

        #region Helpers

        /// <summary>
        /// Stations are created on first request as empty children of this object, with
        /// worldPositionStays false so they sit at the manager's origin, and reused by name
        /// afterwards.
        /// </summary>
        private Transform GetStation(string stationName) {
            if (string.IsNullOrEmpty(stationName)) {
                stationName = DEFAULT_STATION;
            }
            if (!_stations.ContainsKey(stationName)) {
                var stationObject = new GameObject(stationName);
                stationObject.transform.SetParent(transform, false);
                _stations.Add(stationName, stationObject.transform);
            }
            return _stations[stationName];
        }

        void Start() {
        }

        #endregion

        #endregion
    }
    /// <summary>
    /// Base for undoable move actions; subclasses provide redo, undo, recording the redo position,
    /// network replay and cloning.
    /// </summary>
    public abstract class BaseMoveAction : IUndoAction {
        protected BaseMoveAction(){}

        /// <summary>
        /// Reflects UndoManager's setting for ignoring move actions, for subclasses to check before
        /// replaying over the network.
        /// </summary>
        protected bool NetworkUndoActionBlocked => UndoManager.Instance.IsIgnoringMoveActions;

        public abstract void Redo();
        public abstract void Undo();
        public abstract void SetRedoPosition();
        public abstract void NetworkUndoAction(IUndoActionListener undoActionListener);
        /// <summary>
        /// Returns BaseMoveAction so a copy keeps the move-specific members rather than only
        /// IUndoAction.
        /// </summary>
        public abstract BaseMoveAction Clone();
    }
}
