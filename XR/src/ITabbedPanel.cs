using UnityEngine;

public interface ITabbedPanel
{
    /// <summary>
    /// Gets the tab that the panel is respective of.
    /// </summary>
    public PanelTab RespectiveTab { get; }

    /// <summary>
    /// Gets the name that will appear on the tabbed panel.
    /// </summary>
    public string PanelName { get; }

    /// <summary>
    /// Shows or hides the panel's content when its tab is chosen.
    /// </summary>
    public void SetPanelActiveState(bool active);

    public void SetRespectiveTab(PanelTab tab);

}
