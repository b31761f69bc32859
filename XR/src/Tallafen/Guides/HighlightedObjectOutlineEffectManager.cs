/*
 * Draws white hover outlines while authoring and removes them when the hover ends.
 * SetCurrentlyHoveredObject first strips the outlines this class added earlier, then outlines the
 * new target (a CAD node, or each member CAD node of a group) and records each one in
 * _activeHoverHighlights, so that ClearCurrentlyHoveredObject can remove them later. The exclusion
 * list holds outlinables that this class must neither add nor remove an outline for, so outlines
 * set up elsewhere survive hover changes. On both add and remove, groups are expanded into their
 * members' CAD nodes. HighlightHoveredObject updates the info panel only while a hover target is
 * recorded.
 */
using System.Collections.Generic;
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.UI;
using DalvoNia;
using UnityEngine;

namespace Tallafen.Guides
{
    public static class HighlightedObjectOutlineEffectManager
    {
        // Private Static Fields
        private static IOutlinable _currentlyHoveredObject = null;

        /// <summary>
        /// Outlinables given an outline by hovering; both SetCurrentlyHoveredObject and
        /// ClearCurrentlyHoveredObject walk this list to strip those outlines.
        /// </summary>
        private static List<IOutlinable> _activeHoverHighlights = new List<IOutlinable>();

        /// <summary>
        /// Holds CAD nodes and other single outlinables, never groups, because groups are expanded
        /// before anything is stored.
        /// </summary>
        private static List<IOutlinable> _outlinesToExclude = new List<IOutlinable>();

        // Public Static Methods
        public static void AddToExclusionList(IOutlinable outlinable)
        {
            // A group is never stored itself: each member's CAD node is added through a recursive
            // call instead.
            if (outlinable as AssemblyNodeGroup != null)
            {
                foreach (var node in (outlinable as AssemblyNodeGroup).NodesInGroup)
                {
                    AddToExclusionList(node.CADNode);
                }
                return;
            }

            // Adding the same outlinable twice leaves a single entry.
            if (!_outlinesToExclude.Contains(outlinable))
            { 
                _outlinesToExclude.Add(outlinable);
            }
        }

        public static void RemoveFromExclusionList(IOutlinable outlinable)
        {
            // Expands the group the same way as AddToExclusionList, so adding and then removing
            // the same group leaves the list as it was.
            if (outlinable as AssemblyNodeGroup != null)
            {
                foreach (var node in (outlinable as AssemblyNodeGroup).NodesInGroup)
                {
                    RemoveFromExclusionList(node.CADNode);
                }
                return;
            }

            if (_outlinesToExclude.Contains(outlinable))
            { 
                _outlinesToExclude.Remove(outlinable);
            }
        }

        public static void HighlightHoveredObject(GuidesObject guidesObject, Transform hoveredTransform = null)
        {
            if (_currentlyHoveredObject != null)
            {
                // The implicit bool test on guidesObject is true only for a live object. A live
                // object with no transform shows the object's own info, and any other case shows
                // node info for the transform within the object's assembly.
                if (guidesObject && hoveredTransform == null)
                {
                    AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(guidesObject);
                    return;
                }
                AuthorMenuInfoPanel.Instance.ShowInfoForNode(guidesObject.AsAssembly, hoveredTransform);
            }
        }

        public static void SetCurrentlyHoveredObject(Transform transform, IOutlinable hoveredObject)
        {
            // Outside Author mode nothing changes, including any outlines left from an earlier
            // hover.
            if (GuidesManager.Instance.CurrentMode != GuidesManager.Mode.Author)
                return;
            // A GuideAssemblyNode is swapped for its CADNode, so the outline and the exclusion
            // checks use the same CAD nodes that group expansion stores.
            if (hoveredObject is GuideAssemblyNode)
            {
                hoveredObject = (hoveredObject as GuideAssemblyNode).CADNode;
            }

            // Outlines from the previous hover are removed unless they are excluded, since
            // excluded outlines belong elsewhere.
            foreach (IOutlinable objectBeingHighlighted in _activeHoverHighlights)
            { 
                if (!_outlinesToExclude.Contains(objectBeingHighlighted))
                {
                    ActiveOutlineEffects.Remove(objectBeingHighlighted);
                }
            }

            if (hoveredObject != null)
            { 
                _currentlyHoveredObject = hoveredObject;

                if (hoveredObject as AssemblyNodeGroup != null)
                {
                    foreach (var node in (hoveredObject as AssemblyNodeGroup).NodesInGroup)
                    {
                        if (!_outlinesToExclude.Contains(node.CADNode))
                        { 
                            // The node is recorded and styled when Add succeeds or when it already
                            // has an effect. For example, a node already outlined by something
                            // else is still restyled white and later removed on hover end unless
                            // it is excluded.
                            if (ActiveOutlineEffects.Add(node.CADNode) || ActiveOutlineEffects.Contains(node.CADNode))
                            {
                                _activeHoverHighlights.Add(node.CADNode);
                                ActiveOutlineEffects.UpdateVisuals(node.CADNode,
                                    Color.white, 1f, OutlineMode.OutlineVisible);
                            }
                        }
                    }
                    return;
                }

                // An excluded single object stays the current hover target but gets no outline.
                if (_outlinesToExclude.Contains(hoveredObject))
                    return;

                if (ActiveOutlineEffects.Add(hoveredObject) || ActiveOutlineEffects.Contains(hoveredObject))
                {
                    _activeHoverHighlights.Add(hoveredObject);
                    ActiveOutlineEffects.UpdateVisuals(hoveredObject, Color.white, 1f, OutlineMode.OutlineVisible);
                }
            }
            else
            {
                // With no outlinable under the pointer, the hover target becomes the GuideAssembly
                // above the transform, so HighlightHoveredObject keeps working.
                _currentlyHoveredObject = transform.GetComponentInParent<GuideAssembly>();

                if (hoveredObject as CADNode is CADNode hoveredNode && !_outlinesToExclude.Contains(hoveredNode))
                {
                    if (ActiveOutlineEffects.Add(hoveredNode) || ActiveOutlineEffects.Contains(hoveredNode))
                    {
                        _activeHoverHighlights.Add(hoveredNode);
                        hoveredNode.SetOutlineEffectVisuals(1f, Color.white, OutlineMode.OutlineVisible);
                    }
                }
            }
        }

        public static void ClearCurrentlyHoveredObject()
        {
            foreach (IOutlinable objectBeingHighlighted in _activeHoverHighlights)
            { 
                if (!_outlinesToExclude.Contains(objectBeingHighlighted))
                {
                    ActiveOutlineEffects.Remove(objectBeingHighlighted);
                }
            }
            // The list is emptied only here, after every non-excluded outline has been removed.
            _activeHoverHighlights.Clear();

            // From now on HighlightHoveredObject does nothing until a new hover is set.
            _currentlyHoveredObject = null;
        }
    }
}
