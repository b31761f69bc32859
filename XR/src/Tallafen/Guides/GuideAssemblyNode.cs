/*
 * Represents one CAD node inside a guide assembly and holds its per-step state: whether it is
 * assembled into its CAD parent or loose in the scenery, and its visibility, pose, ghosts,
 * selection requirement and, for the top node, the automover link flag. When a step loads, stored
 * values are read through DataManager and applied. When a step unloads, the world pose is saved
 * (author mode only) and the step's ghosts are destroyed. Nodes that belong to a group skip their
 * own save, load and unload. Setup either pairs the node with existing data or creates new data
 * and fills visibility and positions for the other steps, and many state changes mark the CAD
 * ancestors for thumbnail regeneration.
 */
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.Labels;
using Tallafen.Guides.UI;
using Tallafen.ProductionLayout;

using System;
using System.Linq;
using System.Threading.Tasks;

using DalvoNia;

using UnityEngine;

using XR.CADLoad;
using XR.General;
using XR.QuadTree;

namespace Tallafen.Guides
{
    public class GuideAssemblyNode : GhostParent, IGuideSelectable
    {
        /// <summary>
        /// Only meaningful on the top node: the LinkAutomovers getter returns false for any other
        /// node and its setter ignores writes.
        /// </summary>
        private bool _linkAutomovers = false;

        private CADNode _cadNode;
        /// <summary>
        /// Quad tree caches stay null until HandleQuadTrees fills them, and
        /// SetQuadTreesEnabledState skips whichever array is still null.
        /// </summary>
        private QuadTree[] _quadTrees;
        private QuadTreeBoxContainer[] _quadTreeBoxes;

        public GuideAssembly ParentAssembly { get; private set; }
        public CADNode CADNode => _cadNode;
        /// <summary>
        /// Null when the CAD node has no parent.
        /// </summary>
        public Transform Parent => _cadNode.Parent == null ? null : _cadNode.Parent.Transform;

        public OutlineExt Outline => _cadNode.Outline;

        public bool SelectionRequired { get; private set; }
        public bool CanBeSelected { get; private set; }

        public bool IsAssembled { get; private set; }
        /// <summary>
        /// True only after SetGuidesNodeComponent has registered this component on the assembly's
        /// top CAD node, so both initialisers register before reading it.
        /// </summary>
        public bool IsTopNode => ParentAssembly.CADAssembly.TopNode.GuidesNodeComponent == this;
        public bool LinkAutomovers
        {
            get => IsTopNode ? _linkAutomovers : false;
            set
            {
                if (IsTopNode)
                {
                    _linkAutomovers = value;
                }
            }
        }
        public AssemblyNodeGroup Group { get; private set; }
        public bool IsInGroup => Group != null;

        /// <summary>
        /// Assembled pose relative to Parent; the rotation is stored as Euler angles and converted
        /// to a quaternion here.
        /// </summary>
        public Vector3 CADPosition => DataManager.GetAssembledLocalPosition(this);
        public Quaternion CADRotation => Quaternion.Euler(DataManager.GetAssembledLocalRotation(this));

        /// <summary>
        /// Renderers on the two CAD layers, and their colliders, are enabled when the node is
        /// active or when hidden objects are shown; every such renderer is expected to carry a
        /// MeshCollider.
        /// </summary>
        public override void SetActiveState(bool active)
        {
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("IgnoreTransitioning") || meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
            }

            if (!MeshNode)
            {
                MeshNode = GetComponent<MeshNodeViewModel>();
            }

            // Must be set before SetMaterialState, which reads IsCurrentlyActive to decide whether
            // the hidden material applies.
            IsCurrentlyActive = active;

            SetMaterialState();

            MeshNode.SetHiddenState(!IsCurrentlyActive, true);
        }

        /// <summary>
        /// Grouped nodes return before saving; the world pose is written only in author mode.
        /// </summary>
        public override void SaveData(Guid stepId)
        {
            if (IsInGroup)
            {
                return;
            }

            Vector3 position = ActiveTransform.position;
            Vector3 eulerAngles = ActiveTransform.eulerAngles;

            if (_guidesManager.IsAuthorMode)
            {
                DataManager.SaveGuideObjectDataOnStep(this, stepId, position, eulerAngles);
            }
        }

        public override void RestoreOrientation()
        {
            // Keeps the current world position but resets rotation to the OriginalRotation
            // captured during initialisation.
            SetNodePosition(ActiveTransform.position, OriginalRotation);
        }

        public override void LoadAStep(Guid stepId)
        {
            if (IsInGroup)
            {
                return;
            }

            // Captured so that ancestor thumbnails are regenerated only when the assembled state
            // actually flips during this load.
            bool lastAssembledState = IsAssembled;

            // Get Assembled State
            SetAssembledState(DataManager.GetAssembledState(this, stepId));

            if (IsAssembled)
            {
                SetParent(Parent);

                // Set Active State
                SetActiveState(DataManager.GetActiveState(GetComponentInParent<GuideAssemblyNode>(), stepId));

                // Converts the stored local pose to world space through Parent; for example, local
                // (0, 0.1, 0) under an unrotated, unscaled parent at (2, 0, 0) gives world (2,
                // 0.1, 0).
                Vector3 position = Parent.TransformPoint(DataManager.GetAssembledLocalPosition(this));
                Quaternion rotation = Parent.rotation * Quaternion.Euler(DataManager.GetAssembledLocalRotation(this));

                SetNodePosition(position, rotation);
            }
            else
            {
                // A loose node goes under the scenery. A stored position equal to Vector3.zero
                // counts as no stored pose, and the node keeps its current place.
                SetParent(ParentAssembly.SceneryTransform);

                // Set Active State
                SetActiveState(DataManager.GetActiveState(this, stepId));

                // Get Position and Orientation
                if (DataManager.GetPosition(this, stepId) != Vector3.zero)
                {
                    Vector3 position = DataManager.GetPosition(this, stepId);
                    Vector3 rotation = DataManager.GetRotation(this, stepId);

                    SetNodePosition(position, rotation);
                }

                // Load Ghosts
                int numGhosts = DataManager.GetNumberOfGhosts(this, stepId);
                // Recreates each stored ghost by index, from 0 to numGhosts-1, and fills it from
                // the step data.
                for (int n = 0; n < numGhosts; n++)
                {
                    GuidesGhost newGhost = CreateGhost(false);
                    DataManager.SendGhostData(this, newGhost, stepId, n);
                }

                // A node that has ghosts on this step is shown even if its stored active state is
                // false.
                if (numGhosts > 0 && !IsCurrentlyActive)
                {
                    SetActiveState(true);
                }
            }

            if (lastAssembledState != IsAssembled)
            {
                foreach (CADNode ancestor in _cadNode.Ancestors)
                {
                    ancestor.MarkForThumbnailRegeneration();
                }
            }

            // Get Info on Node
            SetSelectionRequirement(DataManager.GetSelectionRequiredValue(this, stepId));
            // Only the top node loads the link flag; SetLinkAutomoversState would ignore other
            // nodes anyway.
            if (IsTopNode)
            {
                SetLinkAutomoversState(DataManager.GetLinkAutomoversState(this, stepId));
            }

            // With selection required, the node registers with the progress tracker and becomes
            // selectable once. Otherwise a label is generated only outside author mode, outside
            // autoplayback, when the data asks for one and none exists yet for the mesh node.
            if (SelectionRequired)
            {
                _guidesManager.ProgressTracker.AddToSelectionRequirementsThisStep(this);
                CanBeSelected = true;
            }
            // Spawn a Label if there is no selection required, the label should show, is not currently playing an 
            // autoplayback, and no label has been generated for this node yet
            else if (!_guidesManager.IsAuthorMode && !AutoPlaybackManager.Instance.IsAutoPlaybackMode && DataManager.LabelShouldBeShowing(this, stepId) && !LabelManager.Instance.LabelAlreadyGenerated(MeshNode))
            {
                LabelManager.Instance.GenerateLabelOnSelection(true, MeshNode, Name);
            }

            // Set Menu Info
            if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject == this)
            {
                AuthorMenuInfoPanel.Instance.Refresh(false);
            }

            // Materials are recomputed last because SetActiveState may have run more than once
            // above.
            CanBeActivated = true;

            SetMaterialState();
        }

        /// <summary>
        /// Saves before destroying ghosts. The loop walks a ToArray snapshot, so changes to
        /// GhostsThisStep during destruction do not disturb it.
        /// </summary>
        public override void UnloadAStep(Guid stepId)
        {
            if (IsInGroup)
            {
                return;
            }

            SaveData(stepId);

            foreach (GuidesGhost ghost in GhostsThisStep.ToArray())
            {
                ghost.SetActiveState(false);
                Destroy(ghost.gameObject);
            }

            SetTargetGhost(null);
        }

        /// <summary>
        /// Order matters here: ParentAssembly is needed by EnsureComponentInstance, and the CAD
        /// node registration must precede IsTopNode.
        /// </summary>
        public async Task InitialiseFromData(CADNode cadNode, GuideAssembly parentAssembly)
        {
            ObjectType = GuideObjectType.AssemblyNode;

            SetActiveTransform(transform);

            //Tracking information
            OriginalRotation = ActiveTransform.rotation;

            //Component Instance
            ParentAssembly = parentAssembly;
            // Anchored to the parent of the top node's transform, whereas InitialiseAsNew anchors
            // to the top node's transform itself.
            CompInstance = ComponentInstance.EnsureComponentInstance(transform.gameObject, ParentAssembly.CADAssembly.TopNode.Transform.parent);
            MeshNode = GetComponent<MeshNodeViewModel>();

            if (MeshNode == null)
            {
                Debug.LogError("Mesh node not found!");
            }

            _cadNode = cadNode;
            _cadNode.SetGuidesNodeComponent(this);

            DataManager.PairWithData(this);

            Name = DataManager.GetName(this);
            if (IsTopNode)
            {
                Thumbnail = ParentAssembly.Thumbnail;
            }
            else
            {
                // The method awaits here, so the reparenting, constraints and monitoring below run
                // only after the thumbnail is ready.
                Thumbnail = await _cadNode.GetThumbnail();
            }

            transform.parent = ParentAssembly.SceneryTransform;

            // Transform constraints
            if (DataManager.GetConstraints(this) != null)
            {
                // Constraints are parented to the CAD parent's transform and use local original
                // positions. Sectioning is turned off.
                CompInstance.SetTransformConstraints(DataManager.GetConstraints(this));
                CompInstance.Constraints.SetParent(this.CADNode.Parent.Transform);
                CompInstance.Constraints.SetSectioningAllowed(false);
                CompInstance.Constraints.UseLocalOriginalPositions = true;
            }
            
            cadNode.MarkForThumbnailRegeneration();

            foreach (CADNode ancestor in cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }

            // Paired with OnDestroy, which stops monitoring and unsubscribes. The node then starts
            // hidden.
            _stepTracker.StartMonitoring(this);
            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;

            SetActiveState(false);
        }

        /// <summary>
        /// Creates fresh data and seeds visibility. The top node is hidden in previous steps and
        /// visible in the current and future steps. Other nodes are hidden before and visible after
        /// the top node's first active step; if steps A, B, C have the top node first active at B,
        /// A gets false, C gets true, and B is left unchanged.
        /// </summary>
        public async Task InitialiseAsNew(CADNode cadNode, GuideAssembly parentAssembly)
        {
            ObjectType = GuideObjectType.AssemblyNode;

            SetActiveTransform(transform);

            //Tracking information
            OriginalRotation = ActiveTransform.rotation;

            // set cad node and component
            _cadNode = cadNode;
            _cadNode.SetGuidesNodeComponent(this);

            // Provisional name; it is re-read from DataManager once the data exists.
            Name = _cadNode.CADName;

            //Component Instance
            ParentAssembly = parentAssembly;
            CompInstance = ComponentInstance.EnsureComponentInstance(transform.gameObject, ParentAssembly.CADAssembly.TopNode.Transform);

            MeshNode = GetComponent<MeshNodeViewModel>();
            if (MeshNode == null)
            {
                Debug.LogError("Mesh node not found!");
            }

            DataManager.CreateNewAssemblyNodeData(this);

            if (IsTopNode)
            {
                foreach (Guid step in _stepTracker.PreviousSteps)
                {
                    SetVisibilityStateOnStep(false, step);
                }

                foreach (Guid step in _stepTracker.FutureSteps)
                {
                    SetVisibilityStateOnStep(true, step);
                }

                SetVisibilityStateOnStep(true, _stepTracker.CurrentStep);
            }
            else
            {
                foreach (Guid step in DataManager.Steps)
                {
                    // Add false info for steps up to created step
                    if (StepTracker.Instance.StepIsBefore(step, DataManager.GetFirstActiveStepOfAssemblyNode(ParentAssembly.CADAssembly.TopNode.GuidesNodeComponent)))
                    {
                        SetVisibilityStateOnStep(false, step);
                    }
                    // Add true info for steps following created step
                    if (StepTracker.Instance.StepIsAfter(step, DataManager.GetFirstActiveStepOfAssemblyNode(ParentAssembly.CADAssembly.TopNode.GuidesNodeComponent)))
                    {
                        SetVisibilityStateOnStep(true, step);
                    }
                }
            }

            // Add positions for node in steps before now
            foreach (Guid step in DataManager.Steps)
            {
                // Steps before the current one get the node's current position copied in.
                if (StepTracker.Instance.StepIsBefore(step, _stepTracker.CurrentStep))
                {
                    CopyCurrentPositionToGivenStep(step);
                }
            }

            Name = DataManager.GetName(this);
            if (IsTopNode)
            {
                Thumbnail = ParentAssembly.Thumbnail;
            }
            else
            {
                Thumbnail = await _cadNode.GetThumbnail();
            }

            // The node ends loose and active. SetAssembledState(false) is called without
            // updateData, so no assembled state is written.
            SetParent(ParentAssembly.SceneryTransform);

            foreach (CADNode ancestor in cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }

            _stepTracker.StartMonitoring(this);
            GuidesSettings.Instance.OnShowHiddenChanged += SetMaterialState;

            SetAssembledState(false);
            SetActiveState(true);
        }

        /// <summary>
        /// Returns the node to its CAD parent and CAD local pose, drops its data, resets
        /// constraints, and then destroys only this component, not the GameObject. OnDestroy then
        /// stops monitoring and clears ghosts.
        /// </summary>
        public void Reattach()
        {
            if (Parent != null)
            {
                SetParent(Parent);
            }

            GuidesManipulationHandler.EndManipulation();
            AuthorMenuInfoPanel.Instance.ClearOutlineEffects();

            // Reset position and orientation
            SetNodeLocalPosition(CADPosition, CADRotation.eulerAngles);
            // Follows the top node's visibility so a reattached part does not show under a hidden
            // assembly.
            if(!ParentAssembly.TopNode.IsCurrentlyActive)
            {
                SetActiveState(false);
            }

            DataManager.RemoveFromData(this);

            foreach (CADNode ancestor in _cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }

            CompInstance.Constraints.ResetConstraints();

            Destroy(this);
        }

        /// <summary>
        /// Places the node at its CAD pose in world space through Parent. Unlike SaveData, it saves
        /// for the current step regardless of author mode, but only when the node is not grouped.
        /// </summary>
        public void MoveToOriginalPosition()
        {
            Vector3 position = Parent.TransformPoint(CADPosition);
            Quaternion rotation = Parent.rotation * CADRotation;

            SetNodePosition(position, rotation);

            if (!IsInGroup)
            {
                DataManager.SaveGuideObjectDataOnStep(this, _stepTracker.CurrentStep, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        /// <summary>
        /// A core node records its world pose, moves to its CAD pose, puts the group there, becomes
        /// the group's child at zero local pose, and then moves the group back so the node ends
        /// where it started. Any other node resets the group to its original pose and moves itself
        /// to its CAD pose before parenting, then restores the group, which keeps the CAD-relative
        /// offset to the core.
        /// </summary>
        public void SetGroup(AssemblyNodeGroup group)
        {
            if (group != null)
            {
                if(group.CoreNode == this)
                {
                    Vector3 tempPos = ActiveTransform.position;
                    Vector3 tempRot = ActiveTransform.eulerAngles;

                    MoveToOriginalPosition();
                    group.SetPositionAndRotation(ActiveTransform.position, ActiveTransform.rotation);
                    SetParent(group.ActiveTransform);

                    SetNodeLocalPosition(Vector3.zero, Vector3.zero);
                    group.SetPositionAndRotation(tempPos, Quaternion.Euler(tempRot));
                }
                else
                {
                    Vector3 tempPos = group.ActiveTransform.position;
                    Quaternion tempRot = group.ActiveTransform.rotation;

                    group.MoveToOriginalPosition();

                    MoveToOriginalPosition();
                    SetParent(group.ActiveTransform);

                    group.SetPositionAndRotation(tempPos, tempRot); 
                }
            }
            else
            {
                // With a null group, the node goes under SceneryAssembly's transform, unlike
                // RemoveFromGroup, which uses SceneryTransform.
                SetParent(ParentAssembly.SceneryAssembly.transform);
            }

            ClearGhosts();

            // Assigned last, so the MoveToOriginalPosition calls above still save step data when
            // the node was previously ungrouped.
            Group = group;

            foreach (CADNode ancestor in _cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }
        }

        /// <summary>
        /// Being async void, callers cannot await completion or catch its exceptions.
        /// </summary>
        public async void AddToGroup(string groupName)
        {
            await ParentAssembly.AddNodeToGroup(this, groupName);
        }

        /// <summary>
        /// Unlike SetGroup(null), it keeps the existing ghosts and skips the group pose handling.
        /// </summary>
        public void RemoveFromGroup()
        {
            Group = null;
            SetParent(ParentAssembly.SceneryTransform);

            foreach (CADNode ancestor in _cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }
        }

        /// <summary>
        /// One-shot: CanBeSelected stays false until the next LoadAStep sets it again.
        /// </summary>
        public void Select()
        {
            if (SelectionRequired && CanBeSelected)
            {
                CanBeSelected = false;
                LabelManager.Instance.GenerateLabelOnSelection(true, MeshNode, Name);
            }
        }

        /// <summary>
        /// With updateData, the value is written against StepTracker.Instance's current step.
        /// </summary>
        public void SetSelectionRequirement(bool required, bool updateData = false)
        {
            SelectionRequired = required;

            if (updateData)
            {
                DataManager.SetSelectionRequired(this, StepTracker.Instance.CurrentStep, required);
            }
        }
                
        /// <summary>
        /// For non-top nodes the whole call is ignored, including the data write.
        /// </summary>
        public void SetLinkAutomoversState(bool link, bool updateData = false)
        {
            if (!IsTopNode)
            {
                return;
            }

            LinkAutomovers = link;
            if (updateData)
            {
                DataManager.SetLinkAutomoversState(this, StepTracker.Instance.CurrentStep, link);
            }
        }

        /// <summary>
        /// Ancestors are marked on every call, even when the state does not change. An assembled
        /// node takes DataManager's CAD local pose under Parent.
        /// </summary>
        public void SetAssembledState(bool assembled, bool updateData = false)
        {
            IsAssembled = assembled;

            SetParent(IsAssembled ? Parent : ParentAssembly.SceneryTransform);

            if (assembled)
            {
                SetNodeLocalPosition(DataManager.GetCADPosition(this), DataManager.GetCADRotation(this));
            }

            if (updateData)
            {
                DataManager.SetAssembledState(this, StepTracker.Instance.CurrentStep, assembled);
            }

            foreach (CADNode ancestor in _cadNode.Ancestors)
            {
                ancestor.MarkForThumbnailRegeneration();
            }
        }

        /// <summary>
        /// Relative to whatever parent ActiveTransform has at call time.
        /// </summary>
        public void SetNodeLocalPosition(Vector3 localPos, Vector3 localRot)
        {
            ActiveTransform.localPosition = localPos;
            ActiveTransform.localEulerAngles = localRot;
        }

        public void SetParent(Transform parent)
        {
            ActiveTransform.parent = parent;
        }

        /// <summary>
        /// The top node's thumbnail comes from ParentAssembly, so it is not overwritten here.
        /// </summary>
        public void SetThumbnail(Sprite thumbnail)
        {
            if(IsTopNode)
            {
                return;
            }

            Thumbnail = thumbnail;
        }

        /// <summary>
        /// After the base snap, the node copies the target ghost's world position and rotation.
        /// </summary>
        protected override void SnapToGhost()
        {
            base.SnapToGhost();

            // Snap Position to the Ghost
            SetNodePosition(TargetGhost.ActiveTransform.position, TargetGhost.ActiveTransform.rotation);
        }

        /// <summary>
        /// Hiding disables quad trees first. Renderers then follow the same rule as SetActiveState,
        /// and trees are re-enabled when the node is visible or hidden objects are shown. The
        /// caches are filled only on that re-enable path, so a first call with active false finds
        /// no trees to disable.
        /// </summary>
        private void HandleQuadTrees(bool active)
        {
            // Disable / Set enabled state of QuadTrees - Part of Visibility Control
            if (!active)
            {
                SetQuadTreesEnabledState(false);
            }

            // Set Mesh Renderer States
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("IgnoreTransitioning") || meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                    meshRenderer.GetComponent<MeshCollider>().enabled = GuidesSettings.Instance.HiddenObjectsVisible ? true : active;
                }
            }

            // If active, Enable QuadTrees
            if (active || (!active && GuidesSettings.Instance.HiddenObjectsVisible))
            {
                // Enable quad trees
                SetQuadTreesEnabledState(true);

                // Rebuild Quadtrees just in case
                if (_quadTrees == null)
                {
                    // Collected once; children added later are not picked up.
                    _quadTrees = GetComponentsInChildren<QuadTree>();
                }
                if (_quadTreeBoxes == null)
                {
                    _quadTreeBoxes = GetComponentsInChildren<QuadTreeBoxContainer>();
                }
                foreach (QuadTree quad in _quadTrees)
                {
                    quad.ReestablishRenderingMode();
                }
            }
        }

        // May not be needed / and also being controlled by QuadTreeManager
        private void SetQuadTreesEnabledState(bool enabled)
        {
            // Update Quadtrees
            if (_quadTrees != null)
            {
                // Toggles only the components; the renderers are handled elsewhere.
                foreach (QuadTree quad in _quadTrees)
                {
                    quad.enabled = enabled;
                }
            }
            if (_quadTreeBoxes != null)
            {
                foreach (QuadTreeBoxContainer quad in _quadTreeBoxes)
                {
                    quad.enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Chooses the hidden material when the node is inactive and hidden objects are shown, and
        /// otherwise the original material stored per renderer in ParentAssembly.OriginalMaterials.
        /// When called from the show-hidden event with the node inactive, SetActiveState(false)
        /// re-applies renderer visibility for the new setting.
        /// </summary>
        private void SetMaterialState(bool onShowHidden = false)
        {
            // Set Renderer Materials
            foreach (var meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (meshRenderer.gameObject.layer == LayerMask.NameToLayer("IgnoreTransitioning") || meshRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
                {
                    meshRenderer.material = !IsCurrentlyActive && GuidesSettings.Instance.HiddenObjectsVisible ? BaseGlobalMaterialsManager.Instance.HiddenMat : ParentAssembly.OriginalMaterials[meshRenderer];
                }
            }

            if(onShowHidden && !IsCurrentlyActive)
            {
                SetActiveState(false);
            }
        }

        private void SetNodePosition(Vector3 position, Vector3 rotation)
        {
            ActiveTransform.position = position;
            ActiveTransform.eulerAngles = rotation;
        }

        private void SetNodePosition(Vector3 position, Quaternion rotation)
        {
            // Converts the quaternion to Euler angles and applies them as a world rotation.
            SetNodePosition(position, rotation.eulerAngles);
        }

        /// <summary>
        /// Undoes the monitoring and event subscription made by both initialisers, and also runs
        /// when Reattach destroys this component.
        /// </summary>
        private void OnDestroy()
        {
            _stepTracker.StopMonitoring(this);
            GuidesSettings.Instance.OnShowHiddenChanged -= SetMaterialState;
            ClearGhosts();
        }
    }
}
