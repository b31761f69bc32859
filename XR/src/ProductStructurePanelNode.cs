/*
 * Shows one CADNode as a reusable row in a scrolling tree: Show binds a node with indentation and
 * an expand button, ShowAsSearchNode binds it as a flat row, and Hide unbinds it and deactivates
 * the row. While it is bound, the row follows the node's outline-state event, so the toggle and
 * colour swatch stay in step with the node. Expand, collapse and selection go to the owning
 * ProductStructureOverlay. Visibility changes go to HideShowManager, and outline changes are
 * applied to the node and then sent over the network through ProductStructureManager. The row
 * background alternates by sibling index unless the row is selected.
 */
using System.Collections;
using TMPro;
using Solrelia.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
using XR.External;
using XR.Visualize;

/// <summary>
/// UI element representing a node in the ProductStructureOverlay
/// </summary>
public class ProductStructurePanelNode : ScrollViewElementActiveStateHandler, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    [Header("Node Name")]
    private TextMeshProUGUI _nodeNameText;

    [SerializeField]
    [Header("Background Image")]
    private Image _backgroundImage;

    [SerializeField] private Color _defaultColor;
    [SerializeField] private Color _alternateColor;
    [SerializeField] private Color _selectedColor;

    [SerializeField] [Header("Host State UI")]
    private CanvasGroup _hideShowCanvasGroup;
    [SerializeField] private CanvasGroup _outlineCanvasGroup;

    [Header("Layout Group for Indentation")]
    [SerializeField] private HorizontalLayoutGroup _layoutGroup;
    [SerializeField] private RectTransform _remainingSpace;

    [Header("Expand/Collapse Buttons")]
    [SerializeField] private CanvasGroup _expandCollapseCanvasGroup;
    [SerializeField]
    private Image _expandCollapseImage;
    [SerializeField]
    private Sprite _collapsedImage;
    [SerializeField]
    private Sprite _expandedImage;

    [Header("Hide/Show Toggle")]
    [SerializeField] private ThreeStateToggleHandler _hideShowToggle;

    [Header("Outline Toggle")]
    [SerializeField]
    private Toggle _outlineToggle;
    [SerializeField]
    private GameObject _editColorButton;
    [SerializeField]
    private Image _toggleOnImage;

    [Header("Horizontal Text Scroller")]
    [SerializeField] private HorizontalTextScroller _textScroller;
    /// <summary>
    /// Owning overlay, set on each Show or ShowAsSearchNode; the button handlers call into it.
    /// </summary>
    private ProductStructureOverlay _panel;

    /// <summary>
    /// The CADNode which this element represents
    /// </summary>
    public CADNode PairedNode => _pairedNode;

    public bool IsExpanded => _isExpanded;

    private CADNode _pairedNode;
    private bool _isExpanded;
    /// <summary>
    /// Records whether UpdateHighlightState is subscribed to the paired node, so rebinding never
    /// adds a second subscription or removes one that was never added.
    /// </summary>
    private bool _outlineStateBound;

    public int ToggleState => _hideShowToggle.ToggleState;

    /// <summary>
    /// False for a missing node or one without children. The first Leaf child found decides the
    /// result: true in a guides session, otherwise the detailed-structure preference. Children with
    /// no Leaf among them give true.
    /// </summary>
    private bool ShowExpandButton
    {
        get
        {
            //If CADNode is null then cannot have children, don't show expand button
            if (PairedNode == null) { return false; }

            //If cadnode no children then don't show expand button
            if (PairedNode.Children.Length == 0) { return false; }

            foreach (var child in PairedNode.Children)
            {
                if (child.Type == CADNode.NodeType.Leaf)
                {
                    if (Tallafen.Guides.GuidesManager.Instance != null)
                    {
                        return true;
                    }

                    return PreferenceManager.Instance.ShowDetailedProductStructure;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Displays node in the scroll area
    /// </summary>
    public void Show(ProductStructureOverlay panel, CADNode node, int siblingIndex)
    {
        _panel = panel;

        // Cleanup existing binding
        if (_outlineStateBound && _pairedNode != null)
        {
            // A reused row may still be bound to its previous node; it is unsubscribed so that
            // node's outline changes no longer update this row.
            _pairedNode.OnOutlineStateChanged -= UpdateHighlightState;
            _outlineStateBound = false;
        }

        _pairedNode = node;

        _pairedNode.OnOutlineStateChanged += UpdateHighlightState;
        _outlineStateBound = true;
        
        _nodeNameText.text = node.DisplayName;

        // Indentation is capped at 250; for example, an indent value of 300 gives 250 px of left
        // padding.
        _layoutGroup.padding.left = Mathf.Min(_panel.GetIndentValue(node), 250);

        // Gives the node a back-reference to this row.
        node.SetNavigatorPanelNode(this);

        SetExpandButtonGroupState(ShowExpandButton);
        // Only Part nodes get a hide/show toggle; the node's visibility state is cast to an int to
        // pick one of the three toggle visuals.
        _hideShowToggle.gameObject.SetActive(node.Type == CADNode.NodeType.Part);
        _hideShowToggle.SetToggleVisuals((int)PairedNode.VisibilityState);

        //Refresh outline option
        UpdateHighlightState();

        //Alternate background colour by row
        _backgroundImage.color = siblingIndex % 2 == 0 ? _defaultColor : _alternateColor;

        // Colour parity above and the later parity checks in UnselectNode and UpdateNodeColour
        // read this same index, so the row's position and colour stay in agreement.
        transform.SetSiblingIndex(siblingIndex);
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Displays node as a flat search result, without indentation or expand button
    /// </summary>
    public void ShowAsSearchNode(ProductStructureOverlay panel, CADNode node, int siblingIndex)
    {
        _panel = panel;

        // Cleanup existing binding
        if (_outlineStateBound && _pairedNode != null)
        {
            _pairedNode.OnOutlineStateChanged -= UpdateHighlightState;
            _outlineStateBound = false;
        }

        _pairedNode = node;
        _pairedNode.OnOutlineStateChanged += UpdateHighlightState;
        _outlineStateBound = true;

        _nodeNameText.text = node.DisplayName;

        //Search results are never indented or expandable
        _layoutGroup.padding.left = 0;
        SetExpandButtonGroupState(false);

        bool isPart = node.Type == CADNode.NodeType.Part;
        _hideShowToggle.gameObject.SetActive(isPart);
        _hideShowToggle.SetToggleVisuals((int)PairedNode.VisibilityState);

        UpdateHighlightState();

        _backgroundImage.color = siblingIndex % 2 == 0 ? _defaultColor : _alternateColor;

        transform.SetSiblingIndex(siblingIndex);
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        if (_outlineStateBound && _pairedNode != null)
        {
            _pairedNode.OnOutlineStateChanged -= UpdateHighlightState;
        }
        // Cleared whether or not a subscription existed, so the next Show starts from an unbound
        // state.
        _outlineStateBound = false;
        _pairedNode = null;

        _nodeNameText.text = "NO NODE SET - this shouldn't be visible";

        gameObject.SetActive(false);
        // Reset so that a reused row starts collapsed.
        SetExpandedState(false);
    }

    public void OnNodeSelected()
    {
        SetSelectedVisuals();
        _panel.SelectNode(this);
    }

    public void SetSelectedVisuals()
    {
        _backgroundImage.color = _selectedColor;
    }

    public void UnselectNode()
    {
        // Restores the alternating colour that the row's current position implies.
        _backgroundImage.color = transform.GetSiblingIndex() % 2 == 0 ? _defaultColor : _alternateColor;
    }

    public void OnExpandButtonPressed()
    {
        _panel.ExpandNode(this, true);
    }

    public void OnCollapseButtonPressed()
    {
        _panel.CollapseNode(this);
    }

    public void SetExpandedState(bool isExpanded)
    {
        _isExpanded = isExpanded;
        SetExpandedStateVisuals();
    }

    public void ToggleExpandedState()
    {
        if (_isExpanded)
        {
            _panel.CollapseNode(this);
        }
        else
        {
            _panel.ExpandNode(this, true);
        }
    }

    /// <summary>
    /// isVisible is not read; the action depends on the node's current state. SomeChildrenVisible
    /// or Hidden shows the node, Visible hides it, and any other state does nothing.
    /// </summary>
    public void OnHideToggled(bool isVisible)
    {
        var nodeVisibilityState = PairedNode.VisibilityState;
        switch (nodeVisibilityState)
        {
            case CADNode.VisStates.SomeChildrenVisible:
            case CADNode.VisStates.Hidden:
                // always show
                HideShowManager.Instance.Show(PairedNode.Transform.gameObject, true);
                break;
            case CADNode.VisStates.Visible:
                // always hide
                HideShowManager.Instance.Hide(PairedNode.Transform.gameObject, true);
                break;
            default:
                break;
        }
    }

    public void OnOutlineToggled(bool showOutline)
    {
        //Highlight model if minitature outline model is seleccted -> This will not turn the highlight off since PanelModelButton.OnPointerExit isn't called
        _pairedNode.SetOutlineEffectActive(showOutline);
        // Applied locally first and then sent, so this client's view changes without waiting for
        // the network.
        ProductStructureManager.Instance.NetworkOutlineStateChange(_pairedNode, showOutline);
    }

    public void SetOutlineToggleVisuals(bool showOutline)
    {
        _editColorButton.SetActive(showOutline);
        _outlineToggle.SetIsOnWithoutNotify(showOutline);

        // When the outline is turned off, the swatch keeps its previous colour.
        if (showOutline)
        {
            _toggleOnImage.color = _pairedNode.GetOutlineEffectColor(true);
        }
    }

    public void SetOutlineEffectColor(Color color)
    {
        _pairedNode.SetOutlineEffectColor(color, true);
        _toggleOnImage.color = color;
    }

    public void OnEditColorButtonPressed()
    {
        _panel.ShowColorPicker(this);
    }

    public void OnConfirmColourChange(Color colour)
    {
        SetOutlineEffectColor(colour);
        ProductStructureManager.Instance.NetworkOutlineColourChange(_pairedNode, colour);
    }

    public void OnHoverStateChanged(bool isHovering)
    {
        _textScroller.SetTextScrollingActive(isHovering);
    }

    public void SetToggleVisuals(int state)
    {
        _hideShowToggle.SetToggleVisuals(state);
    }

    public void UpdateNodeColour()
    {
        // A selected row keeps its selection colour; detection is by exact colour equality, so a
        // default or alternate colour equal to the selected one would be skipped too.
        if (_backgroundImage.color == _selectedColor) { return; }
        _backgroundImage.color = transform.GetSiblingIndex() % 2 == 0 ? _defaultColor : _alternateColor;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        OnHoverStateChanged(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        OnHoverStateChanged(false);
    }

    public void HostStateChanged(bool isHost)
    {
        // Non-hosts see the hide/show controls dimmed to 0.4 alpha; the outline controls keep full
        // alpha, but both groups stop taking input and raycasts.
        _hideShowCanvasGroup.alpha = isHost ? 1f : 0.4f;
        SetCanvasGroupHostState(_hideShowCanvasGroup, isHost);
        SetCanvasGroupHostState(_outlineCanvasGroup, isHost);
    }

    public void OnMetaDataButtonPressed()
    {
        ApplicationManager.Instance.ShowMetaData(PairedNode.Assembly.CADFile.Id, PairedNode.CADName);
    }

    private void UpdateHighlightState()
    {
        bool isGuidesSession = Tallafen.Guides.GuidesManager.Instance != null;

        // The outline toggle appears only on Leaf nodes outside a guides session; when the node is
        // not highlighted, the swatch shows cyan.
        _outlineToggle.gameObject.SetActive(_pairedNode.Type == CADNode.NodeType.Leaf && !isGuidesSession);
        _outlineToggle.SetIsOnWithoutNotify(_pairedNode.IsHighlighted);
        _editColorButton.SetActive(_pairedNode.IsHighlighted && !isGuidesSession);
        _toggleOnImage.color = _pairedNode.IsHighlighted ? PairedNode.GetOutlineEffectColor(true) : Color.cyan;
    }

    private void SetCanvasGroupHostState(CanvasGroup canvasGroup, bool isHost)
    {
        canvasGroup.interactable = isHost;
        canvasGroup.blocksRaycasts = isHost;
    }

    private void SetExpandedStateVisuals()
    {
        _expandCollapseImage.sprite = _isExpanded ? _expandedImage : _collapsedImage;
    }

    private void SetExpandButtonGroupState(bool state)
    {
        // Alpha 0 hides the button while it keeps its layout space, so the rows stay aligned.
        _expandCollapseCanvasGroup.alpha = state ? 1 : 0;
        _expandCollapseCanvasGroup.interactable = state;
    }

    private void OnEnable()
    {
        // A row re-enabled while still bound refreshes its outline visuals; unbound rows are
        // skipped.
        if (PairedNode != null)
        {
            UpdateHighlightState();
        }
    }

    private IEnumerator Start()
    {
        // wait a frame for resolution to be reflected in measurements
        yield return null;

        // The text scrolls only when its width exceeds the space left beside the other controls.
        _textScroller.SetMinSizeToScroll(_remainingSpace.rect.width);
    }
}
