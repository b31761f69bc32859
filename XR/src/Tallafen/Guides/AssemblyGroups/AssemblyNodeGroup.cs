/*
 * Groups several assembly nodes of one CAD assembly so they act as a single guide object with its
 * own per-step state. That state covers assembled or loose, active, position, ghosts and selection
 * requirement, and it is read from and written to the guide data manager. The step tracker drives
 * LoadAStep and UnloadAStep once StartMonitoring has run in one of the two initialisers.
 * InitialiseFromData rebuilds a saved group, and InitialiseAndAddNode creates a new one from a
 * single node. When assembled, the group is parented under its core node's parent at the CAD pose;
 * otherwise it sits under the assembly's scenery transform.
 */
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.Labels;
using Tallafen.Guides.UI;
using Tallafen.ProductionLayout;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using DalvoNia;
using UnityEngine;
using XR.CADLoad;
using XR.Utility;

namespace Tallafen.Guides.AssemblyGroups
{
    public class AssemblyNodeGroup : GhostParent, IGuideSelectable
    {
        public GuideAssembly ParentAssembly { get; private set; }
        /// <summary>
        /// The first node added becomes the core node. Its parent and CAD pose decide where the
        /// whole group goes when assembled, and its mesh carries the group's label.
        /// </summary>
        public GuideAssemblyNode CoreNode { get; private set; }
        /// <summary>
        /// Returns a fresh read-only wrapper on each call. Membership changes go through
        /// AddNodeToGroup and RemoveNodeFromGroup so the data manager stays in step with this list.
        /// </summary>
        public ReadOnlyCollection<GuideAssemblyNode> NodesInGroup { get { return _nodesInGroup.AsReadOnly(); } }

        /// <summary>
        /// Always null, because the group draws no outline of its own.
        /// </summary>
        public OutlineExt Outline { get { return null; } }

        private GuideDataManager _dataManager { get { return _guidesManager.DataManager; } }

        public bool SelectionRequired { get; private set; }
        public bool CanBeSelected { get; private set; }
        public bool IsAssembled { get; private set; }

        private List<GuideAssemblyNode> _nodesInGroup = new List<GuideAssemblyNode>();

        /// <summary>
        /// Pushes the flag to every member node, so hiding the group hides all of its meshes.
        /// </summary>
        public override void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;
            foreach (GuideAssemblyNode node in NodesInGroup)
            {
                node.SetActiveState(active);
            }
        }

        /// <summary>
        /// After the base rename, SetGroup is called again on each member with this group.
        /// </summary>
        public override void SetName(string name)
        {
            base.SetName(name);
            foreach (GuideAssemblyNode node in NodesInGroup)
            {
                node.SetGroup(this);
            }
        }

        /// <summary>
        /// Deleting a group deletes the whole parent assembly, not just this grouping.
        /// </summary>
        public override void Delete()
        {
            ParentAssembly.Delete();
        }

        /// <summary>
        /// Only author mode writes pose data; outside it, moves made during a step are not stored.
        /// </summary>
        public override void SaveData(System.Guid stepId)
        {
            if (_guidesManager.IsAuthorMode)
            {
                _dataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        public override void LoadAStep(System.Guid stepId)
        {
            // Kept so thumbnails are regenerated only when the assembled state actually flips
            // during this load.
            bool oldAssembledState = IsAssembled;

            // Applied first because it reparents the group and decides which of the two branches
            // below applies.
            SetAssembledState(DataManager.GetAssembledState(this, stepId));

            if (IsAssembled)
            {
                // The active flag is read for the nearest GuideAssemblyNode found from this object
                // upward, not for the group itself.
                SetActiveState(DataManager.GetActiveState(GetComponentInParent<GuideAssemblyNode>(), stepId));

                // The stored assembled pose is local to the core node's parent, so it is converted
                // to world space here. For example, a parent at (1,0,0) with no rotation and a
                // stored local point of (0,2,0) gives a world position of (1,2,0).
                Vector3 assembledPos = CoreNode.Parent.TransformPoint(DataManager.GetAssembledLocalPosition(CoreNode));
                Quaternion assembledRot = CoreNode.Parent.rotation * Quaternion.Euler(DataManager.GetAssembledLocalRotation(CoreNode));

                SetPositionAndRotation(assembledPos, assembledRot);

                // Reparenting happens after the world pose is set, so the pose is kept under the
                // new parent.
                ActiveTransform.parent = CoreNode.Parent;
            }
            else
            {
                ActiveTransform.parent = ParentAssembly.SceneryTransform;

                SetActiveState(DataManager.GetActiveState(this, stepId));

                // A zero position is taken to mean nothing is stored for this step, and the group
                // keeps its current pose.
                if (DataManager.GetPosition(this, stepId) != Vector3.zero)
                {
                    SetPositionAndRotation(DataManager.GetPosition(this, stepId),
                        Quaternion.Euler(DataManager.GetRotation(this, stepId)));
                }

                // Ghost i receives stored data index i; for example, a count of 3 creates ghosts
                // for indices 0, 1 and 2.
                int ghostNumbers = DataManager.GetNumberOfGhosts(this, stepId);
                for (int i = 0; i < ghostNumbers; i++)
                {
                    GuidesGhost ghost = CreateGhost(false);
                    DataManager.SendGhostData(this, ghost, stepId, i);
                }

                // Having any ghosts forces the group active, even when the stored state for the
                // step was inactive.
                if (ghostNumbers > 0 && !IsCurrentlyActive)
                {
                    SetActiveState(true);
                }
            }

            if (oldAssembledState != IsAssembled)
            {
                foreach (CADNode node in CoreNode.CADNode.Assembly.Nodes)
                {
                    node.MarkForThumbnailRegeneration();
                }
            }

            // A required selection registers the group with the progress tracker and arms a single
            // Select for this step. Otherwise, outside author and auto-playback modes, a label is
            // generated when the data says so and none exists yet.
            SetSelectionRequirement(DataManager.GetSelectionRequiredValue(this, stepId));
            if (SelectionRequired)
            {
                _guidesManager.ProgressTracker.AddToSelectionRequirementsThisStep(this);
                CanBeSelected = true;
            }
            else if (!_guidesManager.IsAuthorMode && !AutoPlaybackManager.Instance.IsAutoPlaybackMode && DataManager.LabelShouldBeShowing(this, stepId) && !LabelManager.Instance.LabelAlreadyGenerated(MeshNode))
            {
                LabelManager.Instance.GenerateLabelOnSelection(true, CoreNode.MeshNode, Name);
            }

            // Refreshes the info panel only when it is currently showing this group.
            if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject == this)
            {
                AuthorMenuInfoPanel.Instance.Refresh();
            }
            CanBeActivated = true;
        }

        /// <summary>
        /// Saves before the ghosts are destroyed. The loop walks a copy of the ghost list.
        /// </summary>
        public override void UnloadAStep(System.Guid stepId)
        {
            SaveData(stepId);
            foreach (GuidesGhost g in new List<GuidesGhost>(GhostsThisStep))
            {
                g.SetActiveState(false);
                Destroy(g.gameObject);
            }
            SetTargetGhost(null);
        }

        /// <summary>
        /// groupsIndex must be a valid index into the assembly's stored groups. Each node id is
        /// resolved through the CAD assembly, and the first id listed becomes the core node.
        /// </summary>
        public async Task InitialiseFromData(GuideAssembly parentAssembly, int groupsIndex)
        {
            ObjectType = GuideObjectType.AssemblyNodeGroup;
            SetActiveTransform(transform);
            ParentAssembly = parentAssembly;
            Name = DataManager.GetNodeGroups(parentAssembly)[groupsIndex].GroupName;
            DataManager.PairWithData(this, 0, groupsIndex);
            CompInstance = ComponentInstance.EnsureComponentInstance(gameObject, transform);
            MeshNode = GetComponent<MeshNodeViewModel>();
            foreach (string nodeId in new List<string>(DataManager.GetNodeGroups(parentAssembly)[groupsIndex].Nodes))
            {
                GuideAssemblyNode node = ParentAssembly.CADAssembly.GetNode(nodeId).GuidesNodeComponent;
                if (CoreNode == null)
                {
                    CoreNode = node;
                }
                _nodesInGroup.Add(node);
                node.SetGroup(this);
            }
            // The bounding box is taken from renderer bounds only after every listed node has been
            // registered with the group.
            CompInstance.SetBoundingBox(ActiveTransform.RendererBounds().center, ActiveTransform.RendererBounds().size);
            _stepTracker.StartMonitoring(this);
            Thumbnail = await NodePhotographer.Instance.GetThumbnail(ActiveTransform, true);
        }

        /// <summary>
        /// Creates a new group around one node for authoring. The group is placed at that node's
        /// world pose and starts loose. Across steps, it is hidden before the top node's first
        /// active step and shown after it; the first active step itself matches neither check.
        /// Steps before the current one get the current position copied into them.
        /// </summary>
        public async Task InitialiseAndAddNode(GuideAssembly parentAssembly, string name, GuideAssemblyNode nodeToAdd)
        {
            ObjectType = GuideObjectType.AssemblyNodeGroup;
            SetActiveTransform(transform);
            ParentAssembly = parentAssembly;
            Name = name;
            DataManager.CreateNewGroupData(this);
            CompInstance = ComponentInstance.EnsureComponentInstance(gameObject, transform);
            MeshNode = GetComponent<MeshNodeViewModel>();
            // The pose is copied before the node is added, so the group's origin coincides with
            // its first node.
            ActiveTransform.position = nodeToAdd.ActiveTransform.position;
            ActiveTransform.eulerAngles = nodeToAdd.ActiveTransform.eulerAngles;
            await AddNodeToGroup(nodeToAdd);
            SetActiveState(true);

            SetAssembledState(false);

            foreach (System.Guid stepId in DataManager.Steps)
            {
                if (StepTracker.Instance.StepIsBefore(stepId, DataManager.GetFirstActiveStepOfAssemblyNode(ParentAssembly.CADAssembly.TopNode.GuidesNodeComponent)))
                {
                    SetVisibilityStateOnStep(false, stepId);
                }
                if (StepTracker.Instance.StepIsAfter(stepId, DataManager.GetFirstActiveStepOfAssemblyNode(ParentAssembly.CADAssembly.TopNode.GuidesNodeComponent)))
                {
                    SetVisibilityStateOnStep(true, stepId);
                }
                if (StepTracker.Instance.StepIsBefore(stepId, _stepTracker.CurrentStep))
                {
                    CopyCurrentPositionToGivenStep(stepId);
                }
            }
            _stepTracker.StartMonitoring(this);
            Thumbnail = await NodePhotographer.Instance.GetThumbnail(ActiveTransform, true);
            AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(this, true);
        }

        /// <summary>
        /// The node becomes the core node only when the group has none yet. Data, bounds and
        /// thumbnail are then updated, and any outline on the node's CAD node is dropped.
        /// </summary>
        public async Task AddNodeToGroup(GuideAssemblyNode nodeToAdd)
        {
            if (CoreNode == null)
            {
                CoreNode = nodeToAdd;
            }
            _nodesInGroup.Add(nodeToAdd);
            nodeToAdd.SetGroup(this);
            DataManager.AddNodeToGroup(nodeToAdd, this);
            CompInstance.SetBoundingBox(Bounds.center, Bounds.size);
            Thumbnail = await NodePhotographer.Instance.GetThumbnail(ActiveTransform, true);
            ActiveOutlineEffects.Remove(nodeToAdd.CADNode);
            AuthorMenuInfoPanel.Instance.Refresh();
        }

        /// <summary>
        /// The data entry is removed first. Ghosts and the thumbnail are rebuilt only while more
        /// than one node remains; with one or none left, that step is skipped.
        /// </summary>
        public async Task RemoveNodeFromGroup(GuideAssemblyNode nodeToRemove)
        {
            DataManager.RemoveNodeFromGroup(nodeToRemove, this);
            _nodesInGroup.Remove(nodeToRemove);
            nodeToRemove.SetGroup(null);
            if (_nodesInGroup.Count > 1)
            {
                RecreateGhosts();
                Thumbnail = await NodePhotographer.Instance.GetThumbnail(ActiveTransform, true);
            }
            ActiveOutlineEffects.Remove(nodeToRemove);
            AuthorMenuInfoPanel.Instance.Refresh();
        }

        /// <summary>
        /// Reparents the group and, when assembled, snaps it to the core node's CAD local pose.
        /// updateData also stores the flag on the current step. Unlike LoadAStep, every call marks
        /// all assembly nodes for thumbnail regeneration.
        /// </summary>
        public void SetAssembledState(bool assembled, bool updateData = false)
        {
            IsAssembled = assembled;
            transform.parent = IsAssembled ? CoreNode.Parent : ParentAssembly.SceneryTransform;
            if (assembled)
            {
                SetLocalPositionAndRotation(CoreNode.CADPosition, CoreNode.CADRotation);
            }
            if (updateData)
            {
                DataManager.SetAssembledState(this, StepTracker.Instance.CurrentStep, assembled);
            }
            foreach (CADNode node in CoreNode.CADNode.Assembly.Nodes)
            {
                node.MarkForThumbnailRegeneration();
            }
        }

        /// <summary>
        /// Unloading saves and clears this step's ghosts, any left in the list are deleted, and
        /// reloading then builds them again from the data for the current step.
        /// </summary>
        private void RecreateGhosts()
        {
            UnloadAStep(_stepTracker.CurrentStep);
            foreach (var ghost in _ghostsThisStep.ToArray())
            {
                ghost.Delete();
            }
            LoadAStep(_stepTracker.CurrentStep);
        }

        /// <summary>
        /// Each member is detached and sent home on its own. The group then moves to the core
        /// node's pose, and the members are parented back under it.
        /// </summary>
        public void MoveToOriginalPosition()
        {
            foreach (GuideAssemblyNode node in NodesInGroup)
            {
                node.SetParent(null);
                node.MoveToOriginalPosition();
            }
            SetPositionAndRotation(CoreNode.ActiveTransform.position, CoreNode.ActiveTransform.rotation);
            foreach (GuideAssemblyNode node in NodesInGroup)
            {
                node.SetParent(ActiveTransform);
            }
        }

        /// <summary>
        /// With updateData, the group's current-step data is saved along with its present position
        /// and rotation.
        /// </summary>
        public void SetSelectionRequirement(bool required, bool updateData = false)
        {
            SelectionRequired = required;
            if (updateData)
            {
                DataManager.SaveGuideObjectDataOnStep(this, _stepTracker.CurrentStep, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        /// <summary>
        /// Works once per step load: LoadAStep sets CanBeSelected, and the first valid Select
        /// clears it, so the label is generated only once.
        /// </summary>
        public void Select()
        {
            if (SelectionRequired && CanBeSelected)
            {
                CanBeSelected = false;

                LabelManager.Instance.GenerateLabelOnSelection(true, CoreNode.MeshNode, Name);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            ActiveTransform.position = position;
            ActiveTransform.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPos, Quaternion localRot)
        {
            ActiveTransform.localPosition = localPos;
            ActiveTransform.localRotation = localRot;
        }

        /// <summary>
        /// Clears ghosts and removes the group from the step tracker it joined during
        /// initialisation.
        /// </summary>
        private void OnDestroy()
        {
            ClearGhosts();
            _stepTracker.StopMonitoring(this);
        }
    }
}
