/*
 * Fills one row of the multi-user management panel for a remote client and routes its buttons to
 * that client's remote user, the spectate singleton or the panel. SetEntryData must come before
 * any button handler, since they dereference the stored client. It also subscribes to host-status
 * changes, which ClearEntryData unsubscribes before the row is hidden for reuse.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RemoteUserManagementPanelEntry : MonoBehaviour
{
    [SerializeField] private Image _devicePlatformImage = default;
    [SerializeField] private TextMeshProUGUI _userName = default;

    [Header("Status Indicators")]
    [SerializeField] private Image _backingImage = default;
    [SerializeField] private Color _passiveUserColor = Color.grey;
    [SerializeField] private Color _hostUserColor = Color.cyan;
    [SerializeField] private GameObject _hostStatusIndicator = default;

    [Header("All Remote User Management Row Selectables")]
    [SerializeField] private RemoteUserManagementSelectable[] _remoteUserManagementSelectables = default;

    [Header("Specific Controls")]
    [SerializeField] private RemoteUserManagementToggle _spectateToggle = default;

    private ClientNetworkBehaviour _clientNetworkBehaviour = default;
    private RemoteUserBehaviour _remoteUser = default;
    private MultiUserSpectate _multiUserSpectate = default;
    private MultiUserManagementPanel _userManagementPanel = default;

    public void SetEntryData(ClientNetworkBehaviour clientNetworkBehaviour, bool isHost, MultiUserManagementPanel panel)
    {
        _clientNetworkBehaviour = clientNetworkBehaviour;
        // A client whose remote user is not set leaves the name and sprite empty.
        _remoteUser = _clientNetworkBehaviour.RemoteUser;
        // The spectate singleton is fetched once and kept across reuse of the row.
        if (_multiUserSpectate == null)
        {
            _multiUserSpectate = MultiUserSpectate.Instance;
        }

        _userName.text = _remoteUser?.UserName;
        _devicePlatformImage.sprite = _remoteUser?.DevicePlatformSprite;
        HostStateChanged(isHost);

        // Applies the remote user's current host status right away instead of waiting for the next
        // change event.
        if(_remoteUser != null)
        {
            _remoteUser.HostStatusChanged += RemoteUserHostStatusChanged;
            RemoteUserHostStatusChanged(_remoteUser.IsRemoteUserHost);
        }

        _userManagementPanel = panel;

        gameObject.SetActive(true);
    }

    public void HostStateChanged(bool isLocalUserHost)
    {
        // Passes the local user's host flag to every selectable, so each can hide or disable
        // itself.
        if (_remoteUserManagementSelectables != null)
        {
            foreach (RemoteUserManagementSelectable selectable in _remoteUserManagementSelectables)
            {
                selectable.HostStateChanged(isLocalUserHost);
            }
        }
    }

    public void SpectateStateChanged(bool spectateState)
    {
        // Sets the toggle without raising its value-changed event.
        _spectateToggle.SetToggleState(spectateState);
    }

    public void ClearEntryData()
    {
        if(_remoteUser != null)
        {
            // Must come before the field is set to null, or the handler could no longer be
            // removed.
            _remoteUser.HostStatusChanged -= RemoteUserHostStatusChanged;
        }

        _clientNetworkBehaviour = null;
        _remoteUser = null;

        gameObject.SetActive(false);
    }

    public void OnSwapHostButtonPressed()
    {
        _clientNetworkBehaviour.RemoteUser.PromoteUserToHost();
    }

    public void OnTeleportToUserButtonPressed()
    {
        _clientNetworkBehaviour.RemoteUser.TeleportToThisUser();
    }

    public void OnSpectateTogglePressed(bool spectateState)
    {
        Debug.LogError(string.Format("Spectate on {0} set to {1}", _remoteUser.UserName, spectateState));
        if (spectateState)
        {
            // Spectating starts on the stored client, not on the remote user.
            _multiUserSpectate.StartSpectatingUser(_clientNetworkBehaviour);
        }
        else
        {
            _multiUserSpectate.StopSpectating();
        }
    }

    public void OnSelectUserButtonPressed()
    {
        _userManagementPanel.SelectUser(_clientNetworkBehaviour);
    }

    private void RemoteUserHostStatusChanged(bool remoteUserIsHost)
    {
        _backingImage.color = remoteUserIsHost ? _hostUserColor : _passiveUserColor;
        _hostStatusIndicator.SetActive(remoteUserIsHost);
    }
}
