using XR.External;
using XR.UI;

public class ChecklistsPanel : BasePanelBehaviour
{
    private Solrelia.Checklists.ChecklistsManager _checklistsManager;

    private bool _hasInitialised;

    /// <summary>
    /// Called to obtain a reference to the checklists manager.
    /// </summary>
    /// <param name="checklistsManager"></param>
    public void Initialise(Solrelia.Checklists.ChecklistsManager checklistsManager)
    {
        // Repeat calls are ignored, so OnMenuModeChanged is subscribed only once and DestroyPanel
        // removes that single subscription.
        if (_hasInitialised == false)
        {
            // initialise the panel
            InitialisePanel();

            // store reference to the checklists manager
            _checklistsManager = checklistsManager;

            // subscribe to interaction menu change event
            InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;

            // set initial state
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

            // set as initialised
            _hasInitialised = true;
        }
    }

    public override void DestroyPanel()
    {
        // remove listener
        InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;

        // carry out the base functionality
        base.DestroyPanel();
    }



    /// <summary>
    /// The panel is available only in the single-user and hosting layout modes, and only while checklists are enabled
    /// in preferences. Every other mode makes it unavailable.
    /// </summary>
    private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
        var active = false;
        switch (newMenuMode)
        {
            case InteractionMenuMode.SingleUserLayouts:
            case InteractionMenuMode.MultiUserHostLayouts:
                if (PreferenceManager.Instance.EnableChecklists)
                {
                    active = true;
                }
                break;
            case InteractionMenuMode.PanoramicImages:
            default:
                // do nothing
                break;
        }

        // set panel active state
        SetPanelIsAvailable(active);
    }

    public override void SetPanelIsShowing(bool enabled)
    {
        // execute base functionality
        base.SetPanelIsShowing(enabled);

        // carry out local functionality
        if (_checklistsManager != null)
        {
            _checklistsManager.SetModeActiveState(enabled);
        }
    }
}
