using Tallafen.Guides;
using UnityEngine;
using XR.CADLoad;

/// <summary>
/// The panel of the loaded models: shows either the listing of models (ModelListingOverlay) or the
/// structure of one model (ProductStructureOverlay), and passes the host state on to both.
/// </summary>
public class ProductStructurePanel : BasePanelBehaviour
{
    public static ProductStructurePanel Instance { get; private set; }

    [SerializeField]
    private ModelListingOverlay _modelListingOverlay = null;
    [SerializeField]
    private ProductStructureOverlay _productStructureOverlay = null;

    private ProductStructurePanelGroupNode _selectedGroupNode;
    private bool _hasInitialised;

    /// <summary>
    /// Raised with the new host state, so the overlays enable the host-only controls.
    /// </summary>
    public System.Action<bool> OnHostStateChanged;

    /// <summary>
    /// Runs once. The panel starts hidden, on the model listing.
    /// </summary>
    public void Initialise()
    {
        if (_hasInitialised) return;
        Instance = this;
        InitialisePanel();
        _modelListingOverlay.Initialise();
        _productStructureOverlay.Initialise();
        ShowModelListing();
        SetPanelIsShowing(false);
        _hasInitialised = true;
    }

    public void AddModelButton(CADAssembly assembly)
    {
        _modelListingOverlay.AddCADAssemblyEntry(assembly);
    }

    public void RemoveModelButton(CADAssembly assembly)
    {
        // The structure of a removed model is no longer shown.
        if (_productStructureOverlay.CurrentAssembly == assembly)
        {
            _productStructureOverlay.ClearPanel();
            ShowModelListing();
        }
        _modelListingOverlay.RemoveCADAssemblyEntry(assembly);
    }

    /// <summary>
    /// Clears the structure shown and returns to the listing; clearModelListing also removes every
    /// model's entry.
    /// </summary>
    public void ClearPanel(bool clearModelListing)
    {
        _productStructureOverlay.ClearPanel();
        if (clearModelListing)
        {
            _modelListingOverlay.RemoveAllEntries();
        }
        ShowModelListing();
    }

    public void ShowModelListing()
    {
        _productStructureOverlay.SetVisibility(false);
        _modelListingOverlay.SetVisibility(true);
    }

    public void ShowInfoForAssembly(CADAssembly assembly)
    {
        _modelListingOverlay.SetVisibility(false);
        _productStructureOverlay.SetVisibility(true);
        _productStructureOverlay.ShowInfoForAssembly(assembly);
    }

    public void EnsureNodeIsVisible(CADNode node)
    {
        _productStructureOverlay.EnsureNodeIsVisible(node);
    }

    public void SelectGroup(ProductStructurePanelGroupNode groupNode)
    {
        if (_selectedGroupNode != null && _selectedGroupNode != groupNode)
        {
            _selectedGroupNode.UnselectNode();
        }
        _selectedGroupNode = groupNode;
    }

    public void SetAutoPositionButtonActive(bool active)
    {
        _panelTitleBar.SetAutoPositionButtonActive(active);
    }

    /// <summary>
    /// Shows the panel in front of the others.
    /// </summary>
    public void SummonPanel()
    {
        ShowPanel();
    }

    public void HostStateChanged(bool isHost)
    {
        OnHostStateChanged?.Invoke(isHost);
    }

    private void Awake()
    {
        Instance = this;
    }
}
