/*
 * Static menu actions that act on CAD nodes, assembly nodes and groups by forwarding to their
 * guide assembly, the singleton AuthorMenuInfoPanel or GuidesManager's data manager, and they hold
 * no state. The tree-navigation helpers each pick one neighbouring node (the top node, the parent,
 * the first child, or the next or previous sibling) and ask the info panel to show it. The
 * assembled-state helpers either set a node's or group's state directly or copy its current state
 * across earlier or later steps.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.UI;
using UnityEngine;

namespace Tallafen.Guides
{
    public static class AssemblyMethods
    {
        public static async Task<GuideAssemblyNode> DetachNode(CADNode cadNode)
        {
            return await cadNode.Assembly.GuideAssembly.DetachNode(cadNode);
        }

        public static void GoToTop(CADNode node)
        {
            AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(node.Assembly.GuideAssembly.TopNode);
        }

        public static void WalkUpTree(CADNode node)
        {
            AuthorMenuInfoPanel.Instance.ShowInfoForNode(node.Assembly.GuideAssembly, node.Parent.Transform);
        }

        public static void WalkDownTree(CADNode node)
        {
            // Walking down always lands on the first child, whatever child was visited before.
            CADNode child = node.Children[0];
            AuthorMenuInfoPanel.Instance.ShowInfoForNode(node.Assembly.GuideAssembly, child.Transform);
        }

        public static void NextSibling(CADNode node)
        {
            AuthorMenuInfoPanel.Instance.ShowInfoForNode(node.Assembly.GuideAssembly, node.NextSibling.Transform);
        }

        public static void PreviousSibling(CADNode node)
        {
            AuthorMenuInfoPanel.Instance.ShowInfoForNode(node.Assembly.GuideAssembly, node.PreviousSibling.Transform);
        }

        public static void RestoreToCADPosition(GuidesObject guidesObject)
        {
            // Assembly nodes are tested before groups, and an object that is neither is left where
            // it is.
            if (guidesObject.IsAssemblyNode)
            {
                guidesObject.AsAssemblyNode.MoveToOriginalPosition();
            }
            else if (guidesObject.IsGroup)
                guidesObject.AsGroup.MoveToOriginalPosition();
        }

        public static async void DeleteGroup(AssemblyNodeGroup group)
        {
            // The members are copied into a separate list first, so the removals below do not run
            // while NodesInGroup, which removal can change, is being enumerated.
            List<GuideAssemblyNode> nodesToRemove = new List<GuideAssemblyNode>();

            foreach (GuideAssemblyNode node in group.NodesInGroup)
            {
                nodesToRemove.Add(node);
            }

            foreach (GuideAssemblyNode nodeToRemove in nodesToRemove)
            {
                // Each removal is awaited before the next starts, so nodes leave the group one at
                // a time in list order, and the method returns to its caller at the first await.
                await group.ParentAssembly.RemoveNodeFromGroup(nodeToRemove, group.Name);
            }
        }

        public static void ToggleAssembledState(AssemblyNodeGroup group, bool isAssembled)
        {
            group.SetAssembledState(isAssembled, true);
        }

        public static void ToggleAssembledState(GuideAssemblyNode node, bool isAssembled)
        {
            node.SetAssembledState(isAssembled, true);
        }

        public static void CopyAssembledStateToFutureSteps(AssemblyNodeGroup group)
        {
            // The value copied is the group's IsAssembled at call time, so call this after
            // ToggleAssembledState when both are wanted.
            GuidesManager.Instance.DataManager.CopyAssembledStateToFutureSteps(group, group.IsAssembled);
        }

        public static void CopyAssembledStateToFutureSteps(GuideAssemblyNode node)
        {
            GuidesManager.Instance.DataManager.CopyAssembledStateToFutureSteps(node, node.IsAssembled);
        }

        public static void CopyAssembledStateToPrevousSteps(AssemblyNodeGroup group)
        {
            // Mirrors the future-step copy but goes towards earlier steps, again using the state
            // held at call time.
            GuidesManager.Instance.DataManager.CopyAssembledStateToPreviousSteps(group, group.IsAssembled);
        }

        public static void CopyAssembledStateToPrevousSteps(GuideAssemblyNode node)
        {
            GuidesManager.Instance.DataManager.CopyAssembledStateToPreviousSteps(node, node.IsAssembled);
        }
    }
}
