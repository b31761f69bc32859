using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Switches between tabbed panels. Start gathers the child tabs and their panels in matching order,
/// then selects the default tab. Selecting a tab recolours every tab and activates only the
/// matching panel. It also records that panel's tab as active and puts the panel's name in the
/// header.
/// </summary>
public class TabbedPanelManager : MonoBehaviour
{
    [SerializeField]
    private PanelTab _defaultTabToShowOnStart = default;

    [SerializeField]
    private TextMeshProUGUI _header = default;

    protected ITabbedPanel[] _panels;
    protected PanelTab[] _tabs;

    protected PanelTab _activeTab;

    public void ShowActiveTab()
    {
        if (_activeTab != null)
        {
            _activeTab.SelectTab();
        }
    }

    public virtual void TabSelected(PanelTab selectedTab, ITabbedPanel panelToSwitchOn)
    {
        foreach(PanelTab tab in _tabs)
        {
            tab.TabSelected(selectedTab);
        }

        SwitchOnPanel(panelToSwitchOn);
    }

    public void SwitchOnPanel(ITabbedPanel panelToSwitchOn)
    {
        for (int i = 0; i < _panels.Length; i++)
        {
            _panels[i].SetPanelActiveState( panelToSwitchOn == _panels[i] );
        }
        // RespectiveTab is the tab that registered itself with the panel in PanelTab.Awake.
        _activeTab = panelToSwitchOn.RespectiveTab;
        _header.text = panelToSwitchOn.PanelName;
    }

    private void Start()
    {
        // Inactive children are skipped by GetComponentsInChildren by default, so tabs hidden at
        // Start have no panel in _panels.
        _tabs = GetComponentsInChildren<PanelTab>();
        _panels = new ITabbedPanel[_tabs.Length];
        for( int i=0; i < _panels.Length; i++ )
        {
            _panels[i] = _tabs[i].PanelRepresented;
        }
        _defaultTabToShowOnStart.SelectTab();
    }
}
