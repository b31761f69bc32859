using System;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.ProductionLayout;
using DalvoNia;
using UnityEngine;
using XR.CADLoad;
using XR.Utility;
using XR.Animation;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace Tallafen.Guides
{
    /// <summary>
    /// Base class for any UI based objects like assemblies, components, groups, assembly nodes, animated models and ghosts.
    /// </summary>
    public abstract class GuidesObject : MonoBehaviour, IStepMonitor, IOutlinable
    {
        [Header("Debug")]
        [SerializeField]
        private bool ShowBounds;
        [SerializeField]
        private Color _boundsColor = Color.green;

        private Quaternion _originalRotation;

        /// <summary>
        /// Activates this object, making it visible.
        /// </summary>
        /// <param name="active">If the object should be set to visible or not.</param>
        public abstract void SetActiveState(bool active);

        /// <summary>
        /// Load the state of this object at a given StepID from Guides_Data.data.
        /// </summary>
        /// <param name="stepId">StepID</param>
        public abstract void LoadAStep(Guid stepId);

        /// <summary>
        /// Unloads this object at a given StepID.
        /// </summary>
        /// <param name="stepId">StepID</param>
        public abstract void UnloadAStep(Guid stepId);

        /// <summary>
        /// Saves the current position of this object to Guides_Data.data.
        /// </summary>
        /// <param name="stepId">StepID</param>
        public abstract void SaveData(Guid stepId);

        /// <summary>
        /// Used for debugging, shows the bounds and a center of this object.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (ShowBounds)
            {
                // Set the Gizmos color and draw a sphere at the object's center
                Gizmos.color = _boundsColor;
                // The sphere marks the center of the world-space bounds; its 0.01 radius is in
                // world units, so it keeps the same size whatever the object's scale.
                Gizmos.DrawSphere(Bounds.center, 0.01f);
                Gizmos.DrawWireCube(Bounds.center, Bounds.size);
            }
        }

        /// <summary>
        /// Link to the GuideDataManager, a class for reading and writing the object to GuidesData.
        /// </summary>
        public GuideDataManager DataManager => _guidesManager.DataManager;

        /// <summary>
        /// Name of this object.
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// If the object has an outline, returns it.
        /// Returns null if the Ghost itself does not have an outline, it is instead up to the component.
        /// </summary>
        public virtual OutlineExt Outline
        {
            get
            {
                // this needs to be recalled on awake because the CAD is instantiated from a prefab and not attached in the scene when this script wakes up.
                // can be null, which happens sometimes with group nodes or ghosts are they dont have their own CADHandle
                switch (ObjectType)
                {
                    case GuideObjectType.Component:
                        return AsComponent.Outline;
                    case GuideObjectType.Assembly:
                        // Assemblies, ghosts and media items have no outline of their own, so
                        // callers must handle a null result for these types.
                        return default;
                    case GuideObjectType.AssemblyNode:
                        // This goes through the node's CADNode, so it throws if that node has no
                        // CADNode yet, rather than returning null.
                        return AsAssemblyNode.CADNode.Outline;
                    case GuideObjectType.AssemblyNodeGroup:
                        return AsGroup.Outline;
                    case GuideObjectType.Ghost:
                        return default;
                    case GuideObjectType.Shape:
                        return AsShape.Outline;
                    case GuideObjectType.ToolActivator:
                        return AsToolActivator.Outline;
                    case GuideObjectType.MediaItem:
                               return default;
                    case GuideObjectType.AnimatedModel:
                        return AsAnimatedModel.Outline;
                    default:
                        return default;
                }
            }
        }

        /// <summary>
        /// The current object type of this GuidesObject. This SHOULD be set when the object type is known.
        /// </summary>
        public GuideObjectType ObjectType { get; protected set; }

        /// <summary>
        /// If this object is a type where the object has a ghost. Any ghost parents can be toggled back to their parent
        /// from pressing the Open Ghost Tool Bar and selecting a ghost. For example Components, AssemblyNodes and Groups.
        /// </summary>
        public bool IsGhostParent => IsComponent || IsAssemblyNode || IsGroup;
        
        /// <summary>
        /// bool check for if this GuidesObject is of a given type T.
        /// </summary>
        public bool IsType<T>() where T : GuidesObject => this as T != null;
        /// <summary>
        /// bool check for if this GuidesObject is an assembly.
        /// </summary>
        public bool IsAssembly => IsType<GuideAssembly>();
        /// <summary>
        /// bool check for if this GuidesObject is a component.
        /// </summary>
        public bool IsComponent => ObjectType == GuideObjectType.Component;
        /// <summary>
        /// bool check for if this GuidesObject is an assembly node.
        /// </summary>
        public bool IsAssemblyNode => ObjectType == GuideObjectType.AssemblyNode;
        /// <summary>
        /// bool check for if this GuidesObject is a group.
        /// </summary>
        public bool IsGroup => ObjectType == GuideObjectType.AssemblyNodeGroup;
        /// <summary>
        /// bool check for if this GuidesObject is an animated model.
        /// </summary>
        public bool IsAnimatedModel => ObjectType == GuideObjectType.AnimatedModel;
        /// <summary>
        /// bool check for if this GuidesObject is a point cloud.
        /// </summary>
        public bool IsPointCloud => ObjectType == GuideObjectType.PointCloud;
        /// <summary>
        /// bool check for if this GuidesObject is a shape.
        /// </summary>
        public bool IsShape => ObjectType == GuideObjectType.Shape;
        /// <summary>
        /// bool check for if this GuidesObject is a ghost.
        /// </summary>
        public bool IsGhost => ObjectType == GuideObjectType.Ghost;
        /// <summary>
        /// bool check for if this GuidesObject is a tool activator.
        /// </summary>
        public bool IsToolActivator => ObjectType == GuideObjectType.ToolActivator;
        /// <summary>
        /// bool check for if this GuidesObject is a media object.
        /// </summary>
        public bool IsMedia => ObjectType == GuideObjectType.MediaItem;
        /// <summary>
        /// Returns this script as a GuideAssembly.
        /// </summary>
        public GuideAssembly AsAssembly
        {
            get
            {
                if (IsAssembly)
                    return this as GuideAssembly;
                // The As accessors log an error and return null on a type mismatch instead of
                // throwing, so a caller that skips the matching Is check gets a null reference
                // later.
                Debug.LogErrorFormat("{0} is not an assembly!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as a GhostParent.
        /// </summary>
        public GhostParent AsGhostParent
        {
            get
            {
                // IsGhostParent is true for components, assembly nodes and groups, and the cast is
                // direct, so any of these whose class does not derive from GhostParent throws
                // here.
                if (IsGhostParent)
                    return (GhostParent)this;
                Debug.LogErrorFormat("{0} is not a ghostParent!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as a GuidesComponent.
        /// </summary>
        public GuidesComponent AsComponent
        {
            get
            {
                if (IsComponent)
                    return this as GuidesComponent;
                Debug.LogErrorFormat("{0} is not a component!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as a GuideAssemblyNode.
        /// </summary>
        public GuideAssemblyNode AsAssemblyNode
        {
            get
            {
                if (IsAssemblyNode)
                    return this as GuideAssemblyNode;
                Debug.LogErrorFormat("{0} is not an assembly node!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as a GuideShape.
        /// </summary>
        public GuideShape AsShape
        {
            get
            {
                if (IsShape)
                    return this as GuideShape;
                Debug.LogErrorFormat("{0} is not a shape!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as a AssemblyNodeGroup.
        /// </summary>
        public AssemblyNodeGroup AsGroup
        {
            get
            {
                if (IsGroup)
                    return this as AssemblyNodeGroup;
                Debug.LogErrorFormat("{0} is not a group!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as a GuidesGhost.
        /// </summary>
        public GuidesGhost AsGhost
        {
            get
            {
                if (IsGhost)
                    return this as GuidesGhost;
                Debug.LogErrorFormat("{0} is not a ghost!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as a ToolActivator.
        /// </summary>
        public ToolActivator AsToolActivator
        {
            get
            {
                if (IsToolActivator)
                    return this as ToolActivator;
                Debug.LogErrorFormat("{0} is not a tool activator!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as a GuidesMediaItem.
        /// </summary>
        public GuidesMediaItem AsMedia
        {
            get
            {
                if (IsMedia)
                    return this as GuidesMediaItem;
                Debug.LogErrorFormat("{0} is not media!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as an AnimatedModel.
        /// </summary>
        public AnimatedModel AsAnimatedModel
        {
            get
            {
                if (IsAnimatedModel)
                    return this as AnimatedModel;
                Debug.LogErrorFormat("{0} is not an animated model!", Name);
                return null;
            }
        }
        /// <summary>
        /// Returns this script as a PointCloudObject.
        /// </summary>
        public PointCloudObject AsPointCloud
        {
            get
            {
                if (IsPointCloud)
                    return this as PointCloudObject;
                Debug.LogErrorFormat("{0} is not a point cloud!", Name);
                return null;
            }
        }
        /// <summary>
        /// Link to the active ActiveTransform for this object. Ghosts do not own their own ActiveTransforms.
        /// The active ActiveTransform is the model of the object that can be seen.
        /// </summary>
        public Transform ActiveTransform { get; private set; }

        /// <summary>
        /// Is this object currently being seen? Returns if the active object along with its parents are active.
        /// </summary>
        public bool IsCurrentlyActive { get; protected set; }

        /// <summary>
        /// Link to a ComponentInstance, is null for any non component object. Because components are the only object that require a ComponentInstance.
        /// A ComponentInstance holds data about the mesh, original rotation, outline and more.
        /// </summary>
        public ComponentInstance CompInstance { get; protected set; }

        /// <summary>
        /// The original rotation of this object.
        /// Since component pivots are moved to the center of the object, this has to be tracked for if rotation is reset.
        /// </summary>
        public Quaternion OriginalRotation
        {
            get { return _originalRotation; }
            set { _originalRotation = value; }
        }

        /// <summary>
        /// Returns the bounds of the object, for all types including animations and point clouds.
        /// For components this uses it's AABB bounds which changes with rotation, the local bounds do not so are not used.
        /// </summary>
        public Bounds Bounds
        {
            get
            {
                Renderer[] meshRenderers = GetComponentsInChildren<MeshRenderer>();

                // With no mesh renderers the result is a zero-size box at the origin, not the
                // object's position.
                if (meshRenderers.Length < 1)
                {
                    if (IsShape) //shapes use skinnedmesh renderers
                    {
                        // This fallback is used only for shapes. Other types with only skinned
                        // renderers return empty bounds.
                        meshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
                    }
                    if (meshRenderers.Length < 1)
                        return default;
                }

                //for rotated objects AABB has to be used, its bounds change with rotation.
                if (IsComponent || IsAssemblyNode || IsGroup)
                {
                    // Components, nodes and groups take the bounds from their ActiveTransform, so
                    // only the early empty check uses the renderers collected above.
                    return ActiveTransform.RendererBounds();
                }

                //local bounds do not work for animations, point clouds/cubes or rotated ghosts
                var bounds = meshRenderers[0].bounds;
                // This starts from the first renderer's bounds and grows from there, so the origin
                // is never included unless a renderer covers it.
                for (var i = 1; i < meshRenderers.Length; i++)
                {
                    bounds.Encapsulate(meshRenderers[i].bounds);
                }
                return bounds;
            }
        }

        /// <summary>
        /// Returns the thumbnail sprite for this object.
        /// </summary>
        public Sprite Thumbnail { get; protected set; }

        /// <summary>
        /// Returns the nodes for this object.
        /// </summary>
        public ReadOnlyCollection<MeshNodeViewModel> Nodes => MeshNodes.AsReadOnly();

        /// <summary>
        /// The greatest depth within the tree of nodes.
        /// </summary>
        public int MaxTreeLevel { get; private set; }
        /// <summary>
        /// GuidesManager holds all the loaded GuidesObjects, the data manager to access objects on steps, the step trackers, the current mode, is xray activated and more.
        /// Shouldn't really be overused but for things like isAuthorMode, a handy one to access without a reference.
        /// </summary>
        protected GuidesManager _guidesManager => GuidesManager.Instance;

        /// <summary>
        /// StepTracker tracks the current and other steps, and previous/future steps of this object implementing the IStepMonitor interface.
        /// </summary>
        protected StepTracker _stepTracker => StepTracker.Instance;

        /// <summary>
        /// Link to the mesh nodes as MeshNodeViewModels.
        /// </summary>
        protected List<MeshNodeViewModel> MeshNodes { get; private set; }

        /// <summary>
        /// Remove object from the data it holds for this object.
        /// This causes it to be deleted permanently, irretrievable even with undo button.
        /// </summary>
        public void RemoveFromData() => DataManager.RemoveFromData(this);

        /// <summary>
        /// Copies this objects current position to the target stepID, not including visibility.
        /// </summary>
        /// <param name="stepID">StepID to copy to</param>
        /// <param name="includeVisibility">Include visibility settings for object</param>
        public void CopyCurrentPositionToGivenStep(Guid stepID, bool includeVisibility = true) => DataManager.CopyCurrentPositionToGivenStep(this, stepID, includeVisibility);

        /// <summary>
        /// Set the visibility state of this object at the given stepID.
        /// If the stepID is the current step, set this objects visibility 
        /// </summary>
        /// <param name="isVisible">Visibility state</param>
        /// <param name="stepID">StepID to set</param>
        public void SetVisibilityStateOnStep(bool isVisible, Guid stepID)
        {
            DataManager.SetVisibilityStateOnStep(this, isVisible, stepID);

            if (stepID == _stepTracker.CurrentStep)
                SetActiveState(isVisible);
        }

        /// <summary>
        /// Set the name of this object so it can be referenced on in the list, which is saved with GuidesData.
        /// </summary>
        /// <param name="name">Name to set</param>
        public virtual void SetName(string name)
        {
            DataManager.SetName(this, name);
            Name = name;
        }

        /// <summary>
        /// Deletes the object and all of its data from the GuidesData.
        /// </summary>
        public virtual void Delete()
        {
            // Manipulation and the UI panels drop this object before its data is removed and the
            // GameObject is destroyed, so nothing keeps a handle to an object whose data is
            // already gone.
            GuidesManipulationHandler.EndManipulationIfManipulatedObject(this);
            GuideModelsManager.Instance.ObjectDeleted(this);
            Tallafen.Guides.UI.AuthorMenuInfoPanel.Instance.ObjectDeleted(this);

            RemoveFromData();
            
            // Destroy is deferred to the end of the frame, so this object stays usable for the
            // rest of the current frame.
            Destroy(gameObject);
        }

        /// <summary>
        /// Copies the current position of this object to the previous steps so it can be viewing in multiple steps,
        /// allowing to show how components move between steps.
        /// </summary>
        public virtual void CopyToPreviousSteps()
        {
            // Each copy uses the default includeVisibility of true, so every previous step also
            // takes the current visibility, not only the position.
            foreach (var step in _stepTracker.PreviousSteps)
            {
                CopyCurrentPositionToGivenStep(step);
            }
        }

        /// <summary>
        /// Copies the current position of this object to the future steps so it can be viewing in multiple steps,
        /// allowing to show how components move between steps.
        /// </summary>
        public virtual void CopyToFutureSteps()
        {
            foreach (var step in _stepTracker.FutureSteps)
            {
                CopyCurrentPositionToGivenStep(step);
            }
        }

        /// <summary>
        /// Hides this object in the previous steps so only shows in the current step.
        /// </summary>
        public virtual void HideInPreviousSteps()
        {
            foreach (var step in _stepTracker.PreviousSteps)
            {
                // This goes through SetVisibilityStateOnStep, so if the current step is ever
                // listed among the previous steps, the object is hidden right away.
                SetVisibilityStateOnStep(false, step);
            }
        }

        /// <summary>
        /// Hides this object in the future steps so only shows in the current step.
        /// </summary>
        public virtual void HideInFutureSteps()
        {
            foreach (var step in _stepTracker.FutureSteps)
            {
                SetVisibilityStateOnStep(false, step);
            }
        }

        /// <summary>
        /// Restores this objects original rotation.
        /// Since component pivots are moved to the center of the object, this has to be tracked and allows to restores it's original rotation.
        /// </summary>
        public virtual void RestoreOrientation()
        {
            // Only the Euler angles are restored. Position and scale keep their current values.
            ActiveTransform.eulerAngles = OriginalRotation.eulerAngles;
        }

        /// <summary>
        /// Gets the max parent depth from a top transform like a group node for example.
        /// Should only be used for objects from cad data like components.
        /// </summary>
        protected void GetMaxTreeLevel(Transform top)
        {
            // This includes inactive children, so nodes that are hidden in the current step still
            // count toward MaxTreeLevel.
            var nodes = GetComponentsInChildren<MeshNodeViewModel>(true);
            MeshNodes = nodes.ToList();
            List<int> levels = new List<int>();
            foreach (var n in nodes)
            {
                levels.Add(n.GetLevel(top));
            }
            // Max throws on an empty list, so the subtree of top must hold at least one
            // MeshNodeViewModel.
            MaxTreeLevel = levels.Max();
        }

        /// <summary>
        /// Sets the active transform of this object.
        /// </summary>
        protected virtual void SetActiveTransform(Transform transform)
        {
            ActiveTransform = transform;
        }

        protected virtual void OnDestroy()
        {
            ActiveOutlineEffects.Remove(this);
        }
    }
}
