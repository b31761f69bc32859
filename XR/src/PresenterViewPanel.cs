/*
 * Registers the presenter view panel with the interaction menu once, then marks it available or
 * unavailable each time the menu mode changes. Initialise does the one-time setup, and
 * DestroyPanel removes the mode subscription before the base teardown.
 */
using XR.External;

/// <summary>
/// Base panel behaviour for the PresenterView Panel which is only available in a Multiuser Client Session
/// </summary>
public class PresenterViewPanel : BasePanelBehaviour
{
    #region VARS

    private bool _hasInitialised = false;

    #endregion VARS

    #region BASE BEHAVIOURS

    public void Initialise()
    {
        // The flag stops repeated calls from subscribing OnMenuModeChanged twice.
        if (!_hasInitialised)
        {
            InitialisePanel();
            InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
            // Applies the current mode right away, since the event only reports later changes.
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);
            _hasInitialised = true;
        }
    }

    private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
        // Default to false
        bool shouldBeAvailable = false;

        // The panel is available only in multi-user client mode with presenter view enabled in
        // preferences.
        if (newMenuMode == InteractionMenuMode.MultiUserClient && PreferenceManager.Instance.EnablePresenterView)
            shouldBeAvailable = true;

        SetPanelIsAvailable(shouldBeAvailable);
    }

    public override void DestroyPanel()
    {
        InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
        base.DestroyPanel();
    }

    #endregion BASE BEHAVIOURS
}
