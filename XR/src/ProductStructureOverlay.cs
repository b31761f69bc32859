/*
 * Shows a CAD assembly's node tree as an indented, scrollable list of rows, with a second list for
 * name-search results. Rows are pooled: one inactive pool feeds both the structure container and
 * the search container, and hidden rows go back to it. Expanding inserts child rows right after
 * their parent's sibling index and remembers the expansion in a set of CAD nodes, so collapsing
 * and re-expanding restores deeper levels. After each change, the visible row list is handed to a
 * scroll view visibility handler for the current display mode. Initialise must run before
 * SetVisibility does more than toggle the GameObject.
 */
using Tallafen.Guides;
using Tallafen.Guides.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Solrelia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;
using XR.External;
using XR.Utility;

/// <summary>
/// An overlay displaying the paired CADModelRef's structure in a heirarchal way
/// </summary>
public class ProductStructureOverlay : MonoBehaviour
{
    #region Seriailized Fields

    [SerializeField] private ProductStructurePanel _productStructurePanel = null;
    [SerializeField] private ProductStructurePanelNode _nodeUIPrefab = null;

    [SerializeField] private ScrollRect _mainScrollRect = null;
    [SerializeField] private GameObject _backToModelListingButton = null;

    [Header("Display Modes")]
    [SerializeField] private Transform _nodeContainer = null;
    [SerializeField] private Transform _searchNodeContainer = null;

    [Header("Search Bar")]
    [SerializeField] private TMP_InputField _searchInputField = null;
    [SerializeField] private Button _clearSearchButton = null;

    [Header("Color Panel")]
    [SerializeField] private ProductStructureColorPicker _colorPicker = null;
    [SerializeField] private RectTransform _colorPickerRect = null;

    [Header("Scroll View Content Visibility Handler")]
    [SerializeField] private ScrollViewContentVisibilityHandler _scrollViewContentVisibilityHandler = null;
    [SerializeField] private RectTransform _scrollViewViewport = null;
    [SerializeField] private Scrollbar _scrollVerticalScrollbar = null;
    #endregion

    #region Private Fields

    private const int INDENT_VALUE = 20;

    /// <summary>
    /// CAD nodes the user has expanded; collapsing or hiding a row does not clear its descendants
    /// here, so re-expanding a parent re-expands them.
    /// </summary>
    private List<CADNode> _expandedNodes = new List<CADNode>();
    /// <summary>
    /// Rows currently shown in the structure container.
    /// </summary>
    private List<ProductStructurePanelNode> _activeNodes = new List<ProductStructurePanelNode>();
    /// <summary>
    /// Shared pool for structure and search rows; GetPooledNode and GetPooledNodeForSearch return
    /// its first entry without removing it, and ShowPanelNode or ShowSearchPanelNode take it out.
    /// </summary>
    private List<ProductStructurePanelNode> _inactiveNodes = new List<ProductStructurePanelNode>();
    /// <summary>
    /// Rows currently shown in the search results container.
    /// </summary>
    private List<ProductStructurePanelNode> _activeSearchNodes = new List<ProductStructurePanelNode>();

    private CADAssembly _currentAssembly;

    private CADNode _selectedNode;
    /// <summary>
    /// Search row for the selected node, kept apart because a search row is not the CAD node's own
    /// PanelNode.
    /// </summary>
    private ProductStructurePanelNode _selectedSearchNode;

    /// <summary>
    /// Passed to every row as it is shown, so rows created after a host change still get the
    /// current state.
    /// </summary>
    private bool _isHost = true;

    private ProductStructurePanelNode _currentColourPickerTarget;

    /// <summary>
    /// Set while ClearSearch runs, so a nested call made while it is clearing returns at once.
    /// </summary>
    private bool _clearing = false;

    private bool _initialized = false;
    /// <summary>
    /// Starts as None, so the first ChangeDisplayMode(Structure) call passes its same-mode check
    /// and sets up the containers.
    /// </summary>
    private DisplayMode _currentDisplayMode = DisplayMode.None;


    /// <summary>
    /// What display mode it's in
    /// </summary>
    private enum DisplayMode
    {
        None,
        Structure,
        SearchResults,
        Groups
    }

    #endregion

    #region Public Fields And Properties

    public CADAssembly CurrentAssembly => _currentAssembly;
    #endregion

    #region Public Methods

    /// <summary>
    /// Init on set up
    /// </summary>
    public void Initialise()
    {
        // The true argument also collects inactive children, so rows already placed under the
        // container become the initial pool.
        _productStructurePanel.OnHostStateChanged += HostStateChanged;

        var nodes = _nodeContainer.GetComponentsInChildren<ProductStructurePanelNode>(true);
        foreach (var node in nodes)
        {
            _inactiveNodes.Add(node);
        }

        // Closes the colour picker, committing any change, when the pointer leaves its rect.
        _colorPickerRect.gameObject.AddComponent<MonitorPointerExit>().AssignPointerExitAction(HideColorPicker);

        SetSearchButtonStates("");

        // The view area is set before the first display mode change, which only switches
        // containers and scroll content.
        _scrollViewContentVisibilityHandler.SetViewArea(_scrollViewViewport, _scrollVerticalScrollbar);

        ChangeDisplayMode(DisplayMode.Structure);

        _initialized = true;
    }

    /// <summary>
    /// Toggle overlay visibility
    /// </summary>
    /// <param name="visibility"></param>
    public void SetVisibility(bool visibility)
    {
        // The GameObject is toggled even before initialisation; everything after needs the pool
        // and handlers set up.
        gameObject.SetActive(visibility);

        if (!_initialized)
            return;

        if (visibility)
        {
            if (Tallafen.ProductionLayout.ProductionLayoutManager.Instance != null)
            {
                // The back button only shows when there is no GuidesManager; with a
                // ProductionLayoutManager and no assembly yet, the model listing opens instead.
                _backToModelListingButton.SetActive(GuidesManager.Instance == null);

                if (_currentAssembly == null)
                {
                    ShowModelListing();
                }
            }
            else
            {
                // Without a ProductionLayoutManager the overlay shows the assembly from
                // AssemblyDictionary, and does nothing more if there is none.
                if (AssemblyDictionary.Instance == null ||
                    AssemblyDictionary.Instance.GetAssembly() == null)
                    return;

                _backToModelListingButton.SetActive(false);

                ShowInfoForAssembly(AssemblyDictionary.Instance.GetAssembly());
            }

            _colorPickerRect.gameObject.SetActive(false);
        }

        SetColourPickerControl(visibility);
    }

    /// <summary>
    /// Set up the information overlay for the assembly given
    /// </summary>
    /// <param name="assembly">The assembly to show information about</param>
    public void ShowInfoForAssembly(CADAssembly assembly)
    {
        // Showing the same non-null assembly again keeps the existing tree, its expansions and
        // selection.
        if (_currentAssembly == assembly && _currentAssembly != null)
            return;

        ClearPanel();

        // A new assembly starts with nothing remembered as expanded.
        _expandedNodes = new List<CADNode>();

        _currentAssembly = assembly;

        // GetPooledNode does not remove its result from the pool, so this and the next call return
        // the same row, which ShowPanelNode then binds to the top node before it is expanded.
        var node = GetPooledNode();
        ShowPanelNode(GetPooledNode(), assembly.TopNode, 0);
        ExpandNode(node);
    }

    /// <summary>
    /// Select a panel node and pair the node
    /// </summary>
    /// <param name="panelNode">The panel node to use</param>
    public void SelectNode(ProductStructurePanelNode panelNode)
    {
        // Clicking the row of the already selected node toggles selection off, and also drops the
        // search row tracking the same node.
        if (_selectedNode != null && _selectedNode.PanelNode == panelNode)
        {
            if (_selectedSearchNode != null && _selectedSearchNode.PairedNode == _selectedNode)
            {
                _selectedSearchNode = null;
            }

            _selectedNode = null;
            panelNode.UnselectNode();

            return;
        }

        // Clicking the selected search row itself unselects it here, then the code below selects
        // it again as the new selection.
        if (_selectedSearchNode != null && _selectedSearchNode == panelNode)
        {
            _selectedSearchNode = null;
            panelNode.UnselectNode();
        }

        if (_selectedNode != null && _selectedNode.PanelNode != null)
        {
            _selectedNode.PanelNode.UnselectNode();
        }

        if (_selectedSearchNode)
        {
            _selectedSearchNode.UnselectNode();
        }

        // Selection is stored as the CAD node, so it outlives switches between structure rows and
        // search rows.
        _selectedNode = panelNode.PairedNode;

        // A row that is not the CAD node's own PanelNode is a search result row.
        if (_selectedNode.PanelNode != panelNode)
        {
            _selectedSearchNode = panelNode;
        }

        // In author mode the info panel shows the node's guides component if it has one, else the
        // transform with its parent GuideAssembly.
        if (GuidesManager.Instance != null && GuidesManager.Instance.IsAuthorMode)
        {
            if (_selectedNode.GuidesNodeComponent != null)
            {
                AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(_selectedNode.GuidesNodeComponent, true);
            }
            else
            {
                AuthorMenuInfoPanel.Instance.ShowInfoForNode(
                    _selectedNode.Transform.GetComponentInParent<GuideAssembly>(), _selectedNode.Transform);
            }
        }
    }

    /// <summary>
    /// Expands the heirarchal given node and puts each child underneath it
    /// </summary>
    /// <param name="panelNode">The panel node to pair</param>
    public void ExpandNode(ProductStructurePanelNode panelNode, bool updateColors = false)
    {
        // A leaf with no children is only refreshed in the scroll view; its expanded state is left
        // unchanged.
        if (panelNode.PairedNode.Children.Length != 0)
        {
            var nodesToExpand = new List<CADNode>();

            panelNode.SetExpandedState(true);

            var siblingIndex = panelNode.transform.GetSiblingIndex();

            for (var i = 0; i < panelNode.PairedNode.Children.Length; i++)
            {
                var typePanelNode = GetPooledNode();

                // Children go directly after the parent; with the parent at sibling index 4 and
                // three children, they land at 5, 6 and 7.
                ShowPanelNode(typePanelNode, panelNode.PairedNode.Children[i], siblingIndex + i + 1);

                // Children expanded before are collected and expanded after all siblings exist, so
                // their own children are inserted beneath them and push later siblings down.
                if (_expandedNodes.Contains(panelNode.PairedNode.Children[i]))
                {
                    nodesToExpand.Add(panelNode.PairedNode.Children[i]);
                }
            }

            if (!_expandedNodes.Contains(panelNode.PairedNode))
            {
                _expandedNodes.Add(panelNode.PairedNode);
            }

            foreach (var nodeToExpand in nodesToExpand)
            {
                // Recursion uses the default updateColors of false, so only the outer call can
                // refresh row colours.
                ExpandNode(nodeToExpand.PanelNode);
            }

            if (updateColors)
            {
                foreach (var activeNode in _activeNodes)
                {
                    activeNode.UpdateNodeColour();
                }
            }
        }

        UpdateScrollViewContent();
    }

    /// <summary>
    /// Collapse the node so all of its children are no longer visible
    /// </summary>
    /// <param name="panelNode">The node to collapse</param>
    public void CollapseNode(ProductStructurePanelNode panelNode)
    {
        // Child rows are hidden and HidePanelNode recurses through expanded descendants, but those
        // descendants stay in _expandedNodes.
        panelNode.SetExpandedState(false);

        if (panelNode.PairedNode.Children.Length != 0)
        {
            foreach (var child in panelNode.PairedNode.Children)
            {
                if (child.PanelNode != null)
                {
                    HidePanelNode(child.PanelNode);
                }
            }
        }

        if (_expandedNodes.Contains(panelNode.PairedNode))
        {
            _expandedNodes.Remove(panelNode.PairedNode);
        }

        // Every structure row is recoloured after a collapse.
        foreach (var activeNode in _activeNodes)
        {
            activeNode.UpdateNodeColour();
        }

        UpdateScrollViewContent();
    }

    /// <summary>
    /// Expands the chain of ancestors down to the given node so it has a row, then scrolls that row
    /// into view.
    /// </summary>
    public void EnsureNodeIsVisible(CADNode node)
    {
        var newList = new List<CADNode>();
        newList.Add(node);

        // The list runs from the node up to its nearest ancestor that already has a row; for a
        // node two levels below a shown row it holds the node, its parent and that shown ancestor.
        var nodesMissingRefs = GetNodesToExpandToEnsureVisibility(newList);

        // Walks from the shown ancestor downward and stops at index 1, the node's direct parent,
        // whose expansion creates the node's own row; index 0 is the node itself.
        for (int i = nodesMissingRefs.Count - 1; i > 0; i--)
        {
            // Leaf entries are only expanded when a GuidesManager exists or the detailed structure
            // preference is on.
            if (nodesMissingRefs[i].Type != CADNode.NodeType.Leaf || GuidesManager.Instance != null || PreferenceManager.Instance.ShowDetailedProductStructure)
            {
                // Colours are refreshed only on the final expansion, the direct parent.
                ExpandNode(nodesMissingRefs[i].PanelNode, i == 1);
            }
        }

        _mainScrollRect.BringChildIntoView(node.PanelNode.GetComponent<RectTransform>());
    }

    /// <summary>
    /// Search the _currentAssembly for a node name containing the searchString
    /// Display the result that are found
    /// </summary>
    public void SearchNodes(string searchString)
    {
        // An empty search returns to the structure view and leaves the old search rows active in
        // the search container.
        if (string.IsNullOrEmpty(searchString))
        {
            ChangeDisplayMode(DisplayMode.Structure);

            SetSearchButtonStates(searchString);

            UpdateScrollViewContent();

            return;
        }

        // ToArray is needed because HidePanelNode removes from _activeSearchNodes during the loop.
        foreach (var panelNode in _activeSearchNodes.ToArray())
        {
            HidePanelNode(panelNode);
        }

        // Case-insensitive substring match on DisplayName; for example "bolt" matches "M6 Bolt".
        var foundNodes = new List<CADNode>(_currentAssembly.Nodes).FindAll(x =>
            x.DisplayName.ToLower().Contains(searchString.ToLower()));

        // Outside guides mode and without the detailed preference only Part nodes are listed.
        if (GuidesManager.Instance == null && !PreferenceManager.Instance.ShowDetailedProductStructure)
        {
            foundNodes = foundNodes.FindAll(x => x.Type == CADNode.NodeType.Part);
        }

        for (var i = 0; i < foundNodes.Count; i++)
        {
            // Each result is placed at its index in the search container, in the order of the
            // assembly's node list.
            ShowSearchPanelNode(GetPooledNodeForSearch(), foundNodes[i], i);
        }

        ChangeDisplayMode(DisplayMode.SearchResults);

        UpdateScrollViewContent();
    }

    /// <summary>
    /// Clear text field and reset to show the full structure
    /// </summary>
    public void ClearSearch()
    {
        if (_clearing)
            return;

        _clearing = true;

        // Sets the field without firing its change events.
        _searchInputField.SetTextWithoutNotify("");

        SetSearchButtonStates("");

        foreach (var panelNode in _activeSearchNodes.ToArray())
        {
            HidePanelNode(panelNode);
        }

        if (_selectedNode != null)
        {
            // The selected node may sit under a collapsed branch, so its ancestors are expanded
            // before its row is highlighted again.
            EnsureNodeIsVisible(_selectedNode);
            _selectedNode.PanelNode.SetSelectedVisuals();
        }

        ChangeDisplayMode(DisplayMode.Structure);

        UpdateScrollViewContent();

        _clearing = false;
    }

    /// <summary>
    /// Open the colour picker for the selected node
    /// </summary>
    /// <param name="node"></param>
    public void ShowColorPicker(ProductStructurePanelNode node)
    {
        // Listeners from a previous target are dropped so colour changes only reach this node.
        _colorPicker.OnValueChanged.RemoveAllListeners();
        _currentColourPickerTarget = node;
        var canvas = node.GetComponentInParent<Canvas>();

        // The picker is placed at the mouse by converting the screen point into the canvas's local
        // space and then to a world position.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform,
            Input.mousePosition, canvas.worldCamera, out var localPos);
        _colorPickerRect.position = canvas.transform.TransformPoint(localPos);
        // The picker starts from the node's current outline colour.
        _colorPicker.SetColorPicker(node.PairedNode.GetOutlineEffectColor(true), true);
        _colorPicker.ShowColorPicker(false);

        _colorPicker.OnValueChanged.AddListener(color =>
        {
            node.SetOutlineEffectColor(color);
        });
    }

    /// <summary>
    /// Hide color picker overlay if it is open
    /// </summary>
    public void HideColorPicker()
    {
        _colorPickerRect.gameObject.SetActive(false);
        // A colour is committed only when the picker reports a change and a target is still set.
        if (_colorPicker.ColorChanged && _currentColourPickerTarget!=null)
        {
            _currentColourPickerTarget.OnConfirmColourChange(_colorPicker.CurrentColor);
        }

        _colorPicker.OnValueChanged.RemoveAllListeners();
        _currentColourPickerTarget = null;
    }

    /// <summary>
    /// Clear all elements in the overlay and hide
    /// </summary>
    public void ClearPanel()
    {
        // Hiding the top row recursively hides every expanded descendant, which returns the whole
        // tree to the pool.
        if (_currentAssembly != null && _currentAssembly.TopNode.PanelNode != null)
        {
            HidePanelNode(_currentAssembly.TopNode.PanelNode);
        }

        foreach (var panelNode in _activeSearchNodes.ToArray())
        {
            HidePanelNode(panelNode);
        }

        _selectedNode = null;

        _currentAssembly = null;
    }

    public int GetIndentValue(CADNode node)
    {
        // Depth comes from the NodeRef length; a leaf at length 3 gets 20 * 2 + 10 = 50, a
        // non-leaf at length 1 gets 0.
        var extraIndent = node.Type == CADNode.NodeType.Leaf ? 10 : 0;
        return INDENT_VALUE * (node.NodeRef.Length - 1) + extraIndent;
    }

    /// <summary>
    /// Hide/show search bars based on current text
    /// </summary>
    public void SetSearchButtonStates(string searchBarText)
    {
        _clearSearchButton.gameObject.SetActive(!string.IsNullOrEmpty(searchBarText));
    }

    public void ShowModelListing()
    {
        HideColorPicker();
        _productStructurePanel.ShowModelListing();
    }

    public void HostStateChanged(bool isHost)
    {
        // Stored so rows shown later receive the same state, then forwarded to every active row in
        // both lists.
        _isHost = isHost;

        foreach (var node in _activeNodes)
        {
            node.HostStateChanged(isHost);
        }

        foreach (var node in _activeSearchNodes)
        {
            node.HostStateChanged(isHost);
        }
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Change the display mode and hide/show the structure sections
    /// </summary>
    /// <param name="newDisplayMode"></param>
    private void ChangeDisplayMode(DisplayMode newDisplayMode)
    {
        if (_currentDisplayMode == newDisplayMode)
        {
            return;
        }

        _currentDisplayMode = newDisplayMode;

        // Each container is shown only in its own mode; in Groups both are hidden and the scroll
        // content is left as it was.
        _nodeContainer.gameObject.SetActive(_currentDisplayMode == DisplayMode.Structure);
        _searchNodeContainer.gameObject.SetActive(_currentDisplayMode == DisplayMode.SearchResults);

        switch (_currentDisplayMode)
        {
            case DisplayMode.Structure:
                _mainScrollRect.content = _nodeContainer.GetComponent<RectTransform>();
                break;
            case DisplayMode.SearchResults:
                _mainScrollRect.content = _searchNodeContainer.GetComponent<RectTransform>();
                break;
            case DisplayMode.Groups:
                break;
            default:
                break;
        }
    }

    private void ShowPanelNode(ProductStructurePanelNode nodeToShow, CADNode node,
        int siblingIndex)
    {
        // Moves the row from the pool to the structure list before binding it to the CAD node at
        // the given sibling index.
        _inactiveNodes.Remove(nodeToShow);
        _activeNodes.Add(nodeToShow);
        nodeToShow.Show(this, node, siblingIndex);
        nodeToShow.HostStateChanged(_isHost);
    }

    private void ShowSearchPanelNode(ProductStructurePanelNode nodeToShow, CADNode node,
        int siblingIndex)
    {
        _inactiveNodes.Remove(nodeToShow);
        _activeSearchNodes.Add(nodeToShow);
        nodeToShow.ShowAsSearchNode(this, node, siblingIndex);
        nodeToShow.HostStateChanged(_isHost);

        // A search result for the selected node becomes the selected search row and is
        // highlighted.
        if (nodeToShow.PairedNode == _selectedNode)
        {
            _selectedSearchNode = nodeToShow;
            nodeToShow.SetSelectedVisuals();
        }
    }

    private void HidePanelNode(ProductStructurePanelNode nodeToHide)
    {
        // Selection is only cleared when the hidden row is the node's own structure row; hiding a
        // search row keeps it.
        if (_selectedNode != null && nodeToHide.PairedNode == _selectedNode &&
            _selectedNode.PanelNode == nodeToHide)
        {
            _selectedNode = null;
        }

        // Child rows are only hidden when this row is expanded.
        if (nodeToHide.IsExpanded)
        {
            for (var i = 0; i < nodeToHide.PairedNode.Children.Length; i++)
            {
                HidePanelNode(nodeToHide.PairedNode.Children[i].PanelNode);
            }
        }

        if (_activeNodes.Contains(nodeToHide))
        {
            _activeNodes.Remove(nodeToHide);
        }
        else if (_activeSearchNodes.Contains(nodeToHide))
        {
            _activeSearchNodes.Remove(nodeToHide);
        }

        _inactiveNodes.Add(nodeToHide);
        nodeToHide.Hide();
        // Moving the hidden row to the end keeps pooled rows from taking sibling positions among
        // visible ones.
        nodeToHide.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Recursive method to find list of CADNodeRef's so we can expand the structure appropriately
    /// </summary>
    /// <param name="nodes">The inital list containing the start node</param>
    /// <returns></returns>
    private List<CADNode> GetNodesToExpandToEnsureVisibility(List<CADNode> nodes)
    {
        // Stops at the first node in the chain that already has a row; otherwise the parent is
        // appended and the search repeats.
        bool foundExpandedParentNode = nodes[nodes.Count - 1].PanelNode != null;

        if (foundExpandedParentNode)
            return nodes;

        nodes.Add(nodes[nodes.Count - 1].Parent);

        return GetNodesToExpandToEnsureVisibility(nodes);
    }

    /// <summary>
    /// Get the next inactive node and enable it
    /// Instantiate a new one if there are none inactive
    /// </summary>
    /// <returns></returns>
    private ProductStructurePanelNode GetPooledNode()
    {
        if (_inactiveNodes.Count == 0)
        {
            // The pool grows by one new row when it is empty; the row stays in the pool until the
            // caller shows it.
            var newNode = Instantiate(_nodeUIPrefab, _nodeContainer);
            _inactiveNodes.Add(newNode);
        }

        // Reparenting lets a row used for search come back into the structure container.
        _inactiveNodes[0].transform.parent = _nodeContainer;
        return _inactiveNodes[0];
    }

    private ProductStructurePanelNode GetPooledNodeForSearch()
    {
        if (_inactiveNodes.Count == 0)
        {
            // Same as GetPooledNode, but the row is placed under the search container.
            var newNode = Instantiate(_nodeUIPrefab, _searchNodeContainer);
            _inactiveNodes.Add(newNode);
        }

        _inactiveNodes[0].transform.parent = _searchNodeContainer;
        return _inactiveNodes[0];
    }

    /// <summary>
    /// If the visibility changes and the manager is in control, add a monitor so the colour picker will close
    /// </summary>
    /// <param name="inControl"></param>
    private void SetColourPickerControl(bool inControl)
    {
        // Showing the overlay makes sure the picker rect has a pointer exit monitor calling
        // HideColorPicker; hiding it changes nothing.
        if (inControl)
        {
            var monitor = _colorPickerRect.gameObject.GetComponent<MonitorPointerExit>();

            if (monitor == null)
            {
                monitor = _colorPickerRect.gameObject.AddComponent<MonitorPointerExit>();
            }

            monitor.AssignPointerExitAction(HideColorPicker);
        }
    }

    private void UpdateScrollViewContent()
    {
        switch (_currentDisplayMode)
        {
            case DisplayMode.Structure:
                // The rows are copied into a list of the handler's element type, so later changes
                // to _activeNodes do not alter what the handler holds.
                _scrollViewContentVisibilityHandler.SetViewContent(new List<ScrollViewElementActiveStateHandler>(_activeNodes));
                break;
            case DisplayMode.SearchResults:
                _scrollViewContentVisibilityHandler.SetViewContent(new List<ScrollViewElementActiveStateHandler>(_activeSearchNodes));
                break;
            case DisplayMode.Groups:
                break;
            default:
                break;
        }
    }
    #endregion
}
