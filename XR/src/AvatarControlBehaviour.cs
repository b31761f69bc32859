using Solrelia.InteractionMenu;
using UnityEngine;

public class AvatarControlBehaviour : MonoBehaviour
{
    [SerializeField] private InteractionMenuToggle _avatarToggle;

    /// <summary>
    ///     Set whether to show avatars for all remote clients.
    /// </summary>
    public void ShowAvatars(bool showAvatars)
    {
        // Store the new value in the application manager.
        ApplicationManager.Instance.SetIsShowingAvatars(showAvatars);
        // Only applied to connections present now; players who join later are not covered by this
        // call.
        SetAvatarState(showAvatars);
    }

    private void SetAvatarState(bool isShowing)
    {
        MultiUserConnectionsManager connectionsManager = MultiUserConnectionsManager.Instance;

        if (connectionsManager != null)
        {
            foreach (var networkedPlayerData in connectionsManager.GetCurrentConnections().Values)
            {
                // The local player is skipped; only remote avatars are changed.
                if (networkedPlayerData != null && !networkedPlayerData.IsLocalPlayer)
                {
                    networkedPlayerData.RemoteUser.SetAvatarState(isShowing);
                }
            }
        }
    }

    private void OnEnable()
    {
        bool isShowing = ApplicationManager.Instance.IsShowingAvatars;

        // Set the state of the UIContent for displaying Avatars.
        if (_avatarToggle.LinkedToggle.isOn != isShowing)
        {
            // Set without notifying listeners, so syncing the toggle does not call ShowAvatars and
            // write the stored setting back.
            _avatarToggle.LinkedToggle.SetIsOnWithoutNotify(isShowing);
        }

        SetAvatarState(isShowing);
    }

    void Start()
    {
        // The toggle state is either default from XRCommon or a stored setting, so ignore reset requests.
        _avatarToggle.SetCanIgnoreResetRequests(true);
    }
}
