using System.Collections.Generic;
using System.Threading.Tasks;
using Solrelia.ModelManipulation;
using UnityEngine;

/// <summary>
/// This class is used to manage outlining effects.
/// This class is not MonoBehaviour-based.
/// </summary>
public static class ActiveOutlineEffects
{
	// Keeps track of all assemblies/components that have an active outline effect.
	// Bool indicates whether or not the highlight was a manual request.
	private static Dictionary<DalvoNia.IOutlinable, bool> _activeOutlineEffects = new Dictionary<DalvoNia.IOutlinable, bool>();

	/// <summary>
	/// Returns true if the given IOutlinable is currently highlighted.
	/// </summary>
	public static bool Contains(DalvoNia.IOutlinable outlinable)
	{
		return _activeOutlineEffects.ContainsKey(outlinable);
	}

	/// <summary>
	/// Enables/disables outline effect on the given Assembly/Component and adds to the tracker dictionary.
	/// </summary>
	public static bool SetOutlineEffectActive(DalvoNia.IOutlinable outlinable, bool active, bool manualRequest = false)
	{
		bool result = false;

		if (active)
		{
			result = Add(outlinable, manualRequest);
		}
		else
		{
			result = Remove(outlinable, manualRequest);
		}

		return result;
	}
    
    /// <summary>
    /// Adds a specific IOutlinable
    /// </summary>
    /// <returns>true if added or updated, otherwise false</returns>
    public static bool Add(DalvoNia.IOutlinable thing, bool manualRequest = false)
    {
	    bool result = false;
	    
	    // An item without an Outline is never tracked, so Remove, Contains and the re-enable pass
	    // never see it.
	    if (thing != null && thing.Outline != null)
	    {
		    Highlight(thing, manualRequest);

		    if (_activeOutlineEffects.ContainsKey(thing))
		    {
				// Update the value to true if this is a manual request
			    if (manualRequest && _activeOutlineEffects[thing] != manualRequest)
			    {
				    _activeOutlineEffects[thing] = manualRequest;
				    result = true;
			    }
		    }
		    else
		    {
				_activeOutlineEffects.Add(thing, manualRequest);
				result = true;
		    }
	    }

	    return result;
    }

    /// <summary>
    /// Removes specific IOutlinable from the active outlines.
    /// </summary>
    /// <returns>true if removed, otherwise false</returns>
    public static bool Remove(DalvoNia.IOutlinable thing, bool manualRequest = false)
    {
	    bool result = false;
	    
	    if (thing != null && _activeOutlineEffects.ContainsKey(thing))
	    {
		    bool removeOutline = true;

		    // If this is an auto outline but the existing active outline is a manual request, we will do nothing
		    if (!manualRequest && _activeOutlineEffects[thing] != manualRequest)
		    {
			    removeOutline = false;
		    }

		    if (removeOutline)
		    {
				_activeOutlineEffects.Remove(thing);
				DisableHighlight(thing);
				result = true;  
		    }
	    }

	    return result;
    }

    /// <summary>
    /// Updates the color of the outline.
    /// </summary>
    public static void UpdateColor(DalvoNia.IOutlinable thing, Color color)
    {
	    // There is no null check here, unlike UpdateVisuals, so thing and its Outline must exist.
	    thing.Outline.OutlineColor = color;
    }

    /// <summary>
    /// Updates the visual parameters on the given Assembly/Component.
    /// </summary>
    public static void UpdateVisuals(DalvoNia.IOutlinable thing, Color color, float width, OutlineMode mode)
    {
		if (thing.Outline == null)
			return;

		thing.Outline.OutlineColor = color;
		thing.Outline.OutlineWidth = width;
		thing.Outline.OutlineMode = mode;
    }

    public static void UpdateMode(DalvoNia.IOutlinable thing, OutlineMode mode)
    {
	    thing.Outline.OutlineMode = mode;
    }

    public static bool NodeIsHighlighted(CADNode node)
    {
	    // A node counts only when it is tracked itself; an ancestor being outlined does not count.
	    return _activeOutlineEffects.ContainsKey(node);
    }

    public static void MonitorManipulationChanges(bool monitor, ManipulationManager manipManager)
    {
	    if (monitor)
	    {
		    // Subscribe and unsubscribe calls must be paired; subscribing twice runs the handler
		    // twice per change.
		    manipManager.OnManipulationStateChange += OnManipulationStateChange;
	    }
	    else
	    {
		    manipManager.OnManipulationStateChange -= OnManipulationStateChange;
	    }
    }

    public static void KillOutlinesOnObject(Transform top)
    {
	    DalvoNia.OutlineExt[] outlines = top.GetComponentsInChildren<DalvoNia.OutlineExt>(true);

	    foreach (var outline in outlines)
	    {
		    outline.enabled = false;
	    }
    }
    
    #region Helpers

    /// <summary>
    /// Enable highlight on the actual object(s).
    /// </summary>
    static void Highlight(DalvoNia.IOutlinable thing, bool manualRequest = false)
    {
	    if (thing is CADNode)
	    {
		    HighlightNode(thing as CADNode, manualRequest);
	    }
	    else if (thing.Outline != null)
	    {
		    thing.Outline.enabled = true;
	    }
    }
    
    /// <summary>
    /// We will handle highlighting in this special way because we want only the top-most nodes to be highlighted when not manipulating.
    /// Under certain scenarios the components that are being highlighted should get re-highlighted.
    /// The only time this "should" be a problem:
    /// When 2 top level items are swapped:
    /// A: Node2
    /// B: Node1
    /// A: Node1
    /// B: Node2
    /// So the A gets cleared before to B, but A and B need to be rehighlighted.
    /// </summary>
    static void HighlightNode(CADNode node, bool manualRequest = false)
    {
	    // Descendant outlines are turned off and then back on after the ancestor, so their effect
	    // is applied after the ancestor's and stays visible.
	    var nodesToReHighlight = GetNodesToReHighlight(node);

	    foreach (var n in nodesToReHighlight)
	    {
		    n.Outline.enabled = false;
	    }

	    node.Outline.enabled = true;
	    node.Outline.OutlineColor = node.GetOutlineEffectColor(manualRequest);
	    
	    foreach (var n in nodesToReHighlight)
	    {
		    n.Outline.enabled = true;
	    }
    }
    
    /// <summary>
    /// Disables the highlight on the given IOutlinable.
    /// </summary>
    static void DisableHighlight(DalvoNia.IOutlinable thing)
    {
	    if (thing != null && thing.Outline != null)
	    {
		    thing.Outline.enabled = false;
	    }
	    
    }
    
    static List<CADNode> GetNodesToReHighlight(CADNode node)
    {
	    var result = new List<CADNode>();
	    
	    // Search through all active nodes - add if this new node is an ancestor of them
	    foreach (var key in _activeOutlineEffects.Keys)
	    {
		    var n = key as CADNode;
		    // Only nodes in the same assembly are compared, so identical trees in different
		    // assemblies do not affect each other.
		    if (n != null && node.Assembly == n.Assembly && node.IsAncestorOf(n))
		    {
			    result.Add(n);
		    }
	    }

	    return result;
    }
    
    /// <summary>
    /// This is async void, so exceptions are not seen by callers, and a second state change within
    /// 100 ms can run alongside this one.
    /// </summary>
    static async void OnManipulationStateChange(bool manipulationOn)
    {
	    var nodesToRemove = new List<DalvoNia.IOutlinable>();
	    foreach (var outlinableThing in _activeOutlineEffects.Keys)
	    {
		    if (outlinableThing == null || outlinableThing.Outline == null)
		    {
			    nodesToRemove.Add(outlinableThing);
			    continue;
		    }

		    // Do this so no 0-frame for the outline effect.
		    outlinableThing.Outline.enabled = false;
	    }

	    // Stale keys are collected first and removed afterwards, because changing the dictionary
	    // while enumerating it throws.
	    foreach (var n in nodesToRemove)
	    {
		    _activeOutlineEffects.Remove(n);
	    }
		
	    // We need to wait a little bit.
	    await Task.Delay(100);

	    // After the wait, turn the outline back on.
	    var staleNodes = new List<DalvoNia.IOutlinable>();
	    // Entries added or removed during the delay are handled here; every tracked outline is
	    // switched back on, whatever its state was before.
	    foreach (var outlineThing in _activeOutlineEffects.Keys)
	    {
		    if (outlineThing == null || outlineThing.Outline == null)
		    {
			    staleNodes.Add(outlineThing);
			    continue;
		    }

		    outlineThing.Outline.enabled = true;
	    }

	    foreach (var n in staleNodes)
	    {
		    _activeOutlineEffects.Remove(n);
	    }
    }
    #endregion
}
