using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.CADLoad;
using XR.Visualize;
using Tallafen.ProductionLayout;
using Tallafen.Guides;
using DalvoNia;

/// <summary>
/// CADNode stores data relevant to the node assosciated with the transform passed to its constructor.
/// Abstracts transforms and gameobjects away - if you want a node's transform or gameobject, it is
/// present here.
/// </summary>
public class CADNode : IOutlinable
{
    // Node type - part or leaf
    public enum NodeType { Part, Leaf }

    // Visibility state
    public enum VisStates { Hidden, SomeChildrenVisible, Visible };

    /// <summary>
    /// Invoked when any aspect of this node's outline state is changed, i.e. when visibility
    /// is toggle or the color is updated.
    /// </summary>
    public Action OnOutlineStateChanged;

    #region Private Members
    private ProductStructurePanelNode _panelNode;  // Associated navigator panel button
    private List<CADNode> _ancestors;
    private bool _regenerateThumbnail = true; // Set to true to force regen

    // Stored value of the node's outline color.  Use GetOutlineEffectColor() instead.
    private Color? _outlineEffectColor;

    // Thumbnail of the node's transform - synced with the data for this node stored in GuidesAssemblyNode
    private Sprite _thumbnail;

    // List of child nodes associated with this node
    private List<CADNode> _children = new List<CADNode>();
    #endregion Private Members

    #region Public Members

    #region Properties
    // Assembly instance that this CADNode is a member of
    public CADAssembly Assembly { get; }

    // CAD data name of this node
    public string CADName { get; }

    // Display name of this node
    public string DisplayName { get; }

    // Noderef of current node
    public int[] NodeRef { get; }

    // Noderef of current node as string
    public string NodeRefString { get { return GetStringFromNodeRef(NodeRef); } }

    // Node type
    public NodeType Type { get; private set; }

    // Node visibility state
    public VisStates VisibilityState { get; private set; }

    /// <summary>
    /// Highlight state is held by ActiveOutlineEffects, not by the node.
    /// </summary>
    public bool IsHighlighted { get { return ActiveOutlineEffects.NodeIsHighlighted(this); } }

    // Unity transform component associated with the node
    public Transform Transform { get; private set; }

    // Guide assembly node - node component of guides content
    public GuideAssemblyNode GuidesNodeComponent { get; private set; }
    
    // The MeshNodes can just be accessed on gameobjects but helpful to store at the Transform node level via the tree
    public MeshNodeViewModel MeshNode { get; private set; }
    
    // Reference to parent node - will be null if this node is a Top Node.
    public CADNode Parent { get; }

    // References to the children nodes of this node
    public CADNode[] Children { get { return _children.ToArray(); } }

    // Reference to a sibling immediately to the right, if it exists
    public CADNode NextSibling { get; private set; }

    // Reference to sibling immediately to left, if it exists
    public CADNode PreviousSibling { get; private set; }

    // Lazy-loaded outline component tied to this node transform
    public OutlineExt Outline
    {
        // Reading this adds an OutlineExt component on first access. A node with no transform yet
        // gets null, and nothing is added.
        get
        {
            if (Transform == null)
                return null;

            if (_outline == null)
                _outline = Transform.gameObject.AddComponent<OutlineExt>();

            return _outline;
        }
    }
    private OutlineExt _outline;

    // Navigator ViewModel for this node
    public ProductStructurePanelNode PanelNode { get { return _panelNode; } }

    // A list of ancestors of this node
    public List<CADNode> Ancestors
    {
        // Cached on first read, nearest first: parent, grandparent, up to the top node. Parent is
        // fixed at construction, so the cache never goes stale.
        get
        {
            if (_ancestors == null)
                _ancestors = GetAncestors(new List<CADNode>(), this);

            return _ancestors;
        }
    }
    #endregion

    #region Constructor
    /// <summary>
    /// Constructor - if parent is null, this node will be a top node.
    /// If objName is empty, the CAD name is used as the display name.
    /// </summary>
    public CADNode(string name, string objName, int[] nodeRef, CADNode parent, CADAssembly assembly, NodeType type)
    {
        Assembly = assembly; // The assembly this node belongs to
        CADName = name; // The CAD data name
        DisplayName = string.IsNullOrEmpty(objName) ? name : objName; // The actual GO name (if no GO, use CADName)
        NodeRef = nodeRef; // The nodeRef path for this node
        Parent = parent; // The parent node
        Type = type;

        // If this is not a topnode, add this node to its parent's list of children
        if (Parent != null)
            Parent.AddChild(this);

        // Every node starts Visible. The parent's state is not re-evaluated here.
        VisibilityState = VisStates.Visible;
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Destructor - Remove mention of this node from the ActiveOutlineEffects.  CanDestroy param
    /// is false here because the destructor only gets called when the object is being destroyed
    /// </summary>
    ~CADNode()
    {
        ActiveOutlineEffects.Remove(this, false);
    }

    /// <summary>
    /// This should be used only for NodeType.Part nodes, to avoid unnecessary siblings and extra
    /// tree nesting.  This method stores the mesh node, takes its transform and links the mesh node
    /// back to this node.  Only one or the other of these methods (SetNodeVM, SetTransform)
    /// should be called for a node.
    /// </summary>
    public void SetNodeVM(MeshNodeViewModel nodeVM)
    {
        // The warning does not block the assignment. MeshNode must be set before its transform is
        // read, and the mesh node is then linked back to this node.
        if (Type != NodeType.Part)
        {
            Debug.LogWarning("Use SetTransform rather than SetNodeVM here.");
        }
        MeshNode = nodeVM;
        Transform = MeshNode.transform;
        MeshNode.SetAssemblyNode(this);
    }

    /// <summary>
    /// For Leaf nodetypes - sets the relevant transform.
    /// </summary>
    public void SetTransform(Transform transform)
    {
        if (Type != NodeType.Leaf)
        {
            Debug.LogWarning("Use SetNodeVM rather than SetTransform here.");
        }
        Transform = transform;
    }

    /// <summary>
    /// Sets the component of the node for guide panel interactions
    /// </summary>
    public void SetGuidesNodeComponent(GuideAssemblyNode nodeComponent)
    {
        GuidesNodeComponent = nodeComponent;
    }

    // Sets the previous node to be rendered at the same hierarchy (same parent)
    public void SetPreviousSibling(CADNode previousSibling)
    {
        PreviousSibling = previousSibling;
    }

    // Sets the next node to be rendered at the same hierarchy (same parent)
    public void SetNextSibling(CADNode nextSibling)
    {
        NextSibling = nextSibling;
    }

    public void SetNavigatorPanelNode(ProductStructurePanelNode panelNode)
    {
        _panelNode = panelNode;
    }

    // Checks if a passed node is a descendant of this node
    public bool IsDescendantOf(CADNode node)
    {
        // Compare against parent; if match, yes
        if (node == Parent || node == Assembly.TopNode)
            return true;

        // Compare against grandparent; if match, yes
        if (Parent == null || Parent == Assembly.TopNode)
            return false;

        return Parent.IsDescendantOf(node);
    }

    public bool IsAncestorOf(CADNode node)
    {
        // A node is not the ancestor of itself
        if (node == this)
            return false;

        // If the node is in the children list, return true
        if (_children.Contains(node) || Assembly.TopNode == this)
            return true;

        // Iterate recursively through all children, if true, return true
        foreach (CADNode child in _children)
            if (child.IsAncestorOf(node))
                return true;

        // Default return
        return false;
    }

    /// <summary>
    /// Toggles whether or not this node's CADAssembly shows the outline effect when highlighted
    /// </summary>
    /// <param name="active"></param>
    public void SetOutlineEffectActive(bool active)
    {
        // Listeners are notified only after ActiveOutlineEffects has applied the change.
        ActiveOutlineEffects.SetOutlineEffectActive(this, active, true);
        OnOutlineStateChanged?.Invoke();
    }

    /// <summary>
    /// Set both the width and color of the outline effect
    /// </summary>
    /// <param name="width"></param>
    /// <param name="color"></param>
    public void SetOutlineEffectVisuals(float width, Color color, OutlineMode mode)
    {
        ActiveOutlineEffects.UpdateVisuals(this, color, width, mode);
    }

    /// <summary>
    /// Used to set a node's preferred outline color; uses the application default
    /// if a particular color is not specified.
    /// </summary>
    /// <param name="color"></param>
    public void SetOutlineEffectColor(Color color, bool updateOutline = true)
    {
        // The color is stored even when updateOutline is false, and the event still fires.
        // GetOutlineEffectColor returns this color from then on.
        _outlineEffectColor = color;

        if(updateOutline)
        {
            ActiveOutlineEffects.UpdateColor(this, color);
        }
        
        OnOutlineStateChanged?.Invoke();        
    }

    /// <summary>
    /// Used to update the rendering mode (outline,  fill, or both) of a node
    /// if the node is currently active.
    /// </summary>
    /// <param name="mode"></param>
    public void SetOutlineEffectMode(OutlineMode mode)
    {
        ActiveOutlineEffects.UpdateMode(this, mode);
    }

    /// <summary>
    /// Gets the highlight color of a node. If setIfMissing is true, a color will be set if it's missing when
    /// the data is requested.
    /// </summary>
    public Color GetOutlineEffectColor(bool setIfMissing)
    {
        // An explicit color always wins. Without one, the current default is returned and stored
        // only when setIfMissing is true. Otherwise a later change of the default still reaches
        // this node.
        if (_outlineEffectColor.HasValue)
            return _outlineEffectColor.Value;

        Color color = ApplicationManager.Instance.DefaultHighlightColor;
        if (setIfMissing)
            _outlineEffectColor = color;

        return color;
    }

    /// <summary>
    /// Evaluates the node's child states to determine what its current [Visible, SomeChildrenVisible, Hidden] state is.
    /// </summary>
    public void ChildsVisibilityStateChanged()
    {
        VisStates prevState = VisibilityState;

        // Children that have no children and no mesh node are left out of the total. They count as
        // neither visible nor hidden.
        int visible = 0, total = Children.Length;

        foreach (CADNode child in Children)
        {
            if (child.Children.Length == 0 && child.MeshNode == null)
            {
                total--;
                continue;
            }

            // One partly visible child makes this node partly visible at once. The remaining
            // children are skipped, and the change is pushed upward.
            if (child.VisibilityState == VisStates.SomeChildrenVisible)
            {
                VisibilityState = VisStates.SomeChildrenVisible;
                if (PanelNode)
                    PanelNode.SetToggleVisuals((int)VisibilityState);

                if (Parent != null)
                    Parent.ChildsVisibilityStateChanged();

                return;
            }

            if (child.VisibilityState == VisStates.Visible)
            {
                visible++;
            }
        }

        // Equality is tested first, so a node whose children are all excluded (total 0, visible 0)
        // ends up Visible. Example: 3 counted children with 2 visible gives SomeChildrenVisible,
        // and 0 visible gives Hidden.
        if (visible == total)
        {
            VisibilityState = VisStates.Visible;
        }
        else if (visible == 0)
        {
            VisibilityState = VisStates.Hidden;
        }
        else
        {
            VisibilityState = VisStates.SomeChildrenVisible;
        }

        if (PanelNode)
            PanelNode.SetToggleVisuals((int)VisibilityState);

        // This recurses up to the top node, and each level re-evaluates from its own children.
        if (Parent != null)
            Parent.ChildsVisibilityStateChanged();

        // The object is taken off the hidden list only on a transition into Visible.
        if (prevState != VisStates.Visible && VisibilityState == VisStates.Visible && HideShowManager.Instance != null)
            HideShowManager.Instance.RemoveFromHiddenStructsIfPresent(Transform.gameObject);
    }

    public void OnAssemblyDeleted()
    {
        // When an assembly is removed from the scene, need to destroy associated computation.
        ActiveOutlineEffects.Remove(this, false);
    }

    /// <summary>
    /// Gets a sprite representing an image of the node's gameobject
    /// </summary>
    public async Task<Sprite> GetThumbnail()
    {
        // The top node uses the assembly's thumbnail and never asks NodePhotographer.
        if (Assembly.TopNode == this)
        {
            if (GuidesNodeComponent != null)
                GuidesNodeComponent.SetThumbnail(Assembly.Thumbnail);

            return Assembly.Thumbnail;
        }

        // _regenerateThumbnail starts true, so the first request always renders. Later requests
        // reuse the sprite until the node is marked again.
        if (_thumbnail == null || _regenerateThumbnail)
        {
            _thumbnail = await NodePhotographer.Instance.GetThumbnail(Transform, false);
            _regenerateThumbnail = false;
        }

        if (GuidesNodeComponent != null)
            GuidesNodeComponent.SetThumbnail(_thumbnail);

        return _thumbnail;
    }

    /// <summary>
    /// Mark the node for thumbnail regeneration
    /// </summary>
    public void MarkForThumbnailRegeneration()
    {
        _regenerateThumbnail = true;

        // This only refreshes an outline that already exists. Reading Outline here would add one.
        if (_outline != null)
            _outline.UpdateRenderers();
    }

    /// <summary>
    /// Called when a component is hidden
    /// </summary>
    /// <param name="isHidden"></param>
    /// <param name="updateParents"></param>
    public void SetComponentHideState(bool isHidden, bool updateParents)
    {
        // Sets only Hidden or Visible. SomeChildrenVisible comes solely from
        // ChildsVisibilityStateChanged.
        VisibilityState = isHidden ? VisStates.Hidden : VisStates.Visible;

        if (PanelNode)
            PanelNode.SetToggleVisuals(VisibilityState == VisStates.Visible ? (int)VisStates.Visible : (int)VisStates.Hidden);

        if (updateParents)
        {
            if (Parent != null)
                Parent.ChildsVisibilityStateChanged();
        }
    }

    #endregion

    #endregion

    #region Private Methods

    /// <summary>
    /// Appends the passed child to this node's children
    /// </summary>
    /// <param name="child"></param>
    private void AddChild(CADNode child)
    {
        // Adding the same child twice has no effect.
        if (!_children.Contains(child))
            _children.Add(child);
    }

    /// <summary>
    /// Returns the nodeRef path as a comma-separated string
    /// </summary>
    /// <param name="noderef"></param>
    private string GetStringFromNodeRef(int[] noderef)
    {
        string retval = "";
        for (int i = 0; i < noderef.Length; i++)
        {
            // Example: {2, 0, 5} builds "2,0,5," and the trailing comma is removed below, giving
            // "2,0,5".
            retval += noderef[i].ToString() + ",";
        }
        retval = retval.Remove(retval.Length - 1, 1);
        return retval;
    }

    /// <summary>
    /// Gathers the ancestors for the node using a recursive method.  Called by the getter for the Ancestors property.
    /// </summary>
    /// <param name="list"></param>
    /// <param name="node"></param>
    private List<CADNode> GetAncestors(List<CADNode> list, CADNode node)
    {
        if (node.Parent != null)
        {
            list.Add(node.Parent);
            return GetAncestors(list, node.Parent);
        }
        else
            return list;
    }
    #endregion
}
