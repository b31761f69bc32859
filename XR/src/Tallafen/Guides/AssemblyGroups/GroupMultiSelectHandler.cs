/*
 * Tracks the nodes picked during one group multi-select session inside a single assembly, either
 * for a new group or for editing an existing one. Each accepted node is recorded in a private
 * list, added to the matching groups panel, given a yellow outline and put on the highlight
 * exclusion list. The remove methods undo those steps. The edit-mode constructor preloads the
 * group's current nodes with the same outline and exclusion, but adds none of them to a panel.
 */
using Tallafen.Guides.UI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Tallafen.Guides.AssemblyGroups
{
    /// <summary>
    /// Store the data related to a single multi-select instance within a single assembly during the group creation process.
    /// </summary>
    public class GroupMultiSelectHandler
    {
        /// <summary>
        /// AddNode's Contains check keeps duplicates out of this list, and callers only see it
        /// through the read-only SelectedNodes wrapper.
        /// </summary>
        private List<CADNode> _selectedNodes = new List<CADNode>();
        public ReadOnlyCollection<CADNode> SelectedNodes => _selectedNodes.AsReadOnly();
        public GuideAssembly Assembly { get; }
        public string Name
        {
            get; private set;
        }
        /// <summary>
        /// Set by whichever constructor is used: true for a new group and false when editing.
        /// AddNode uses it to choose which panel receives the node.
        /// </summary>
        private bool _isNewGroup { get; }

        public GroupMultiSelectHandler(GuideAssembly assembly)
        {
            _isNewGroup = true;
            Assembly = assembly;
        }

        public GroupMultiSelectHandler(AssemblyNodeGroup group)
        {
            _isNewGroup = false;
            Assembly = group.ParentAssembly;
            // For a new group, Name stays null until SetName is called.
            Name = group.Name;
            foreach (GuideAssemblyNode groupNode in group.NodesInGroup)
            {
                _selectedNodes.Add(groupNode.CADNode);
                ActiveOutlineEffects.Add(groupNode.CADNode, false);
                ActiveOutlineEffects.UpdateVisuals(groupNode, Color.yellow, 2f, OutlineMode.OutlineAll);
                HighlightedObjectOutlineEffectManager.AddToExclusionList(groupNode.CADNode);
            }
        }

        public void AddNode(CADNode node, bool isCoreNode = false)
        {
            // Rejects a node from another CAD assembly, a node already selected or a node already
            // in any group. Each rejection plays the fail sound instead of the tap. In edit mode,
            // the group's preloaded nodes fail the Contains check.
            if (node.Assembly == Assembly.CADAssembly && !_selectedNodes.Contains(node) && !NodeGroupManager.Instance.NodeAlreadyInGroup(node))
            {
                AudioFeedbackManager.Instance.Tap(Camera.main.transform.position);
                _selectedNodes.Add(node);
                if (_isNewGroup)
                {
                    NodeGroupManager.Instance.GroupsPanel.AddNodeToMultiSelectPanel(node, isCoreNode);
                }
                else
                {
                    NodeGroupManager.Instance.GroupsPanel.AddNodeToEditGroupMultiSelectPanel(node);
                }
                ActiveOutlineEffects.Add(node, false);
                ActiveOutlineEffects.UpdateVisuals(node, Color.yellow, 2f, OutlineMode.OutlineAll);
                HighlightedObjectOutlineEffectManager.AddToExclusionList(node);
            }
            else
            {
                AudioFeedbackManager.Instance.Fail(Camera.main.transform.position);
            }
        }

        public void RemoveNodeFromGroupCreationPanel(CADNode node)
        {
            // A node that isn't selected is ignored without any sound. This method and
            // RemoveNodeFromEditGroupPanel differ only in which panel they update.
            if (_selectedNodes.Contains(node))
            {
                NodeGroupManager.Instance.GroupsPanel.RemoveNodeFromMultiSelectPanel(node);
                _selectedNodes.Remove(node);
                ActiveOutlineEffects.Remove(node, false);
                HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(node);
            }
        }

        public void RemoveNodeFromEditGroupPanel(CADNode node)
        {
            if (_selectedNodes.Contains(node))
            {
                NodeGroupManager.Instance.GroupsPanel.RemoveNodeFromEditGroupMultiSelect(node);
                _selectedNodes.Remove(node);
                ActiveOutlineEffects.Remove(node, false);
                HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(node);
            }
        }

        public void SetName(string name)
        {
            Name = name;
        }
    }
}
