using TMPro;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Links a tab button to one ITabbedPanel and colours the button when it is selected. Awake finds
/// the parent TabbedPanelManager and this object's ButtonBehaviour. It also takes the first
/// ITabbedPanel on the configured object and registers this tab with that panel. SelectTab hands
/// the choice to the manager, which calls TabSelected on every tab so that each one recolours
/// itself.
/// </summary>
[RequireComponent( typeof( ButtonBehaviour ) )]
public class PanelTab : MonoBehaviour
{
    [Tooltip("This must contain a script that implements the interface ISideBarPanel")]
    [SerializeField]
    private GameObject _iSideBarPanelObject = default;

    [SerializeField]
    private Image _bgImage = default;

    [SerializeField]
    private Color _selectedColor = default;

    [SerializeField]
    private Color _defaultColor = default;

    private TabbedPanelManager _sideBarManager;
    private ButtonBehaviour _buttonBehaviour;

    private ITabbedPanel _panelRepresented;
    public ITabbedPanel PanelRepresented => _panelRepresented;

    public bool IsVisible => gameObject.activeSelf;

    public bool IsEnabled => _buttonBehaviour.interactable;

    public void SelectTab()
    {
        _sideBarManager.TabSelected(this, _panelRepresented);
    }

    public void SetTabEnabled(bool enabled)
    {
        _buttonBehaviour.interactable = enabled;
    }

    public void TabSelected( PanelTab tab)
    {
        // Each tab compares itself with the tab that was picked, so only one background shows the
        // selected colour.
        _bgImage.color = tab == this ? _selectedColor : _defaultColor;
    }

    public void SetTabVisible(bool isVisible)
    {
        gameObject.SetActive(isVisible);
    }

    private void Awake()
    {
        _sideBarManager = GetComponentInParent<TabbedPanelManager>();
        _buttonBehaviour = GetComponent<ButtonBehaviour>();
        // GetComponents returns an empty array when no ITabbedPanel is present, so indexing
        // throws; with several present, only the first is used.
        _panelRepresented = _iSideBarPanelObject.GetComponents<ITabbedPanel>()[0];
        _panelRepresented.SetRespectiveTab(this);
    }
}
