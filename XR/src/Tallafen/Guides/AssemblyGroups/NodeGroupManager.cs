using Tallafen.Guides.UI;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Tallafen.Guides.AssemblyGroups
{
    /// <summary>
    /// A class for handling the creation and deletion of assembly node groups.
    /// </summary>
    public class NodeGroupManager : MonoBehaviour
    {
        public static NodeGroupManager Instance { get; private set; }
        [SerializeField] public GroupsPanel _groupsPanelVM;

        /// <summary>
        /// A reference to the group panel view model, so it can be shown/hidden/updated as needed.
        /// </summary>
        public GroupsPanel GroupsPanel => _groupsPanelVM;
        /// <summary>
        /// The active handler for group selection.
        /// </summary>
        public GroupMultiSelectHandler ActiveMultiSelectHandler { get; private set; }

        /// <summary>
        /// Requests that the node groups panel UI is shown for the given assembly.
        /// </summary>
        /// <param name="assembly">The assembly to display the group panel for.</param>
        public void ShowGroupsPanel(GuideAssembly assembly) => _groupsPanelVM.SetPanelActiveState(true, assembly);

        /// <summary>
        /// Requests that the node groups panel UI be hidden.
        /// </summary>
        public void HideGroupsPanel() => _groupsPanelVM.SetPanelActiveState(false);

        /// <summary>
        /// Check if a node is already in a group.
        /// </summary>
        /// <param name="node">The node to check.</param>
        /// <returns>A boolean value indicating if the node is already in a group.</returns>
        public bool NodeAlreadyInGroup(CADNode node) => node.GuidesNodeComponent != null && node.GuidesNodeComponent.IsInGroup;

        /// <summary>
        /// Rename the given group.
        /// </summary>
        /// <param name="group">The group to rename.</param>
        /// <param name="newName">The new name to apply to the group.</param>
        public void RenameGroup(AssemblyNodeGroup group, string newName) => group.ParentAssembly.ChangeGroupName(group.Name, newName);

        /// <summary>
        /// Starts listening for node clicks, in order to select nodes to add to a new group.
        /// </summary>
        /// <param name="assembly">The assembly that group selection is happening within.</param>
        /// <param name="node">The node that was clicked to begin group selection.</param>
        public void BeginMultiSelect(GuideAssembly assembly, CADNode node)
        {
            // The clicked node is passed as the core node, so it is the first entry of a new
            // group's panel list.
            ActiveMultiSelectHandler = new GroupMultiSelectHandler(assembly);
            ActiveMultiSelectHandler.AddNode(node, true);
            GuidesGrabBehaviour.Instance.SetGroupNodeSelectionModeActive(true, ActiveMultiSelectHandler);
        }

        /// <summary>
        /// Starts listening for node clicks, in order to select nodes to add to the group.
        /// </summary>
        /// <param name="activeGroup">The group nodes are being added to.</param>
        public void BeginMultiSelect(AssemblyNodeGroup activeGroup)
        {
            // The handler is built before selection mode is switched on, but it is only stored as
            // active after, unlike the new-group overload.
            GroupMultiSelectHandler handler = new GroupMultiSelectHandler(activeGroup);
            GuidesGrabBehaviour.Instance.SetGroupNodeSelectionModeActive(true, handler);
            ActiveMultiSelectHandler = handler;
        }
        
        /// <summary>
        /// Stops listening for node clicks for group selection.
        /// </summary>
        public void EndMultiSelect()
        {
            // Clears the outline and exclusion state of every selected node before the handler is
            // dropped, otherwise the highlights would stay on screen.
            if(ActiveMultiSelectHandler != null)
            {
                foreach (CADNode node in ActiveMultiSelectHandler.SelectedNodes)
                {
                    HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(node);
                    ActiveOutlineEffects.Remove(node, false);
                }
            }
            ActiveMultiSelectHandler = null;
            GuidesGrabBehaviour.Instance.SetGroupNodeSelectionModeActive(false, null);
        }

        /// <summary>
        /// Creates a new group from the nodes that were selected using BeginMultiSelect.
        /// </summary>
        /// <param name="handler">The handler that contains the nodes to add to the new group.</param>
        public async Task<AssemblyNodeGroup> CreateGroupFromMultiSelection(GroupMultiSelectHandler handler)
        {
            string groupName = handler.Name;
            GuideAssembly assembly = handler.Assembly;
            var nodes = handler.SelectedNodes;

            // Nodes without a GuidesNodeComponent are detached first so that the loop below has a
            // component to add to the group.
            foreach (CADNode node in nodes)
            {
                if (node.GuidesNodeComponent == null)
                {
                    await AssemblyMethods.DetachNode(node);
                }
            }

            // Each add is awaited in turn, so the nodes join the group one at a time in selection
            // order.
            for (int i = 0; i < nodes.Count; i++)
            {
                await assembly.AddNodeToGroup(nodes[i].GuidesNodeComponent, groupName);
            }

            //For visual aesthetics reasons, we wait with new groups until they get a thumbnail
            if (assembly.Groups[groupName].Thumbnail == null)
            {
                // This is only a single short wait, not a poll, so the group may still have no
                // thumbnail when it is returned.
                await Task.Delay(100);
            }

            return assembly.Groups[groupName];
        }

        /// <summary>
        /// Adds the nodes that have been selected using BeginMultiSelect to an existing group.
        /// </summary>
        /// <param name="handler">The handler that contains the nodes to add to the existing group.</param>
        public async Task<AssemblyNodeGroup> AddNodesToExistingGroupFromMultiSelection(GroupMultiSelectHandler handler)
        {
            string groupName = handler.Name;
            GuideAssembly assembly = handler.Assembly;
            var multiSelectNodes = handler.SelectedNodes;
            
            //This list is used to ensure that, in a single multi-select instance, no nodes get added to the group more than once.
            //The multiSelectNodes list allows duplicates instances
            List<GuideAssemblyNode> nodesNotYetInGroup = new List<GuideAssemblyNode>();
            
            foreach (CADNode node in multiSelectNodes)
            {
                if (node.GuidesNodeComponent == null)
                {
                    await AssemblyMethods.DetachNode(node);
                }
                //Prevent anything from being counted twice
                if (!node.GuidesNodeComponent.IsInGroup)
                {
                    // Nodes that are already in a group, including the ones the edit handler was
                    // seeded with, are skipped here so they are not added again.
                    nodesNotYetInGroup.Add(node.GuidesNodeComponent);
                }
            }

            foreach (GuideAssemblyNode node in nodesNotYetInGroup)
            {
                await assembly.AddNodeToGroup(node, groupName);
            }

            return assembly.Groups[groupName];
        }

        private void Awake()
        {
            // Only the first manager becomes Instance; any later one removes its own component and
            // keeps the existing instance.
            if(Instance != null)
            {
                Debug.LogError("There are multiple NodeGroupManagers active in the scene.");
                Destroy(this);
                return;
            }
            Instance = this;
        }
    }
}
