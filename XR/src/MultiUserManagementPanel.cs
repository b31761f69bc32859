using System.Collections.Generic;
using TMPro;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;
using XRServer;

/// <summary>
/// A selectable panel for managing remote user settings and comments permissions.
/// </summary>
public class MultiUserManagementPanel : BasePanelBehaviour, XRServer.ICommentsPermissions
{
    [SerializeField] private Transform _contentArea;
    [SerializeField] private Color _passiveUserColour = Color.white;
    [SerializeField] private Color _hostColor = Color.white;
    [SerializeField] private RemoteUserManagementPanelEntry _remoteUserEntry;
    [SerializeField] private GameObject _noUsersBlockingPanel;
    [SerializeField] private GameObject _hostSettingsBar;

    [Header("Subpages")]
    [SerializeField] private GameObject _listPage;
    [SerializeField] private GameObject _individualPage;

    [Header("Individual User Page")] 
    [SerializeField] private TextMeshProUGUI _usernameText;
    [SerializeField] private Image _devicePlatformImage;
    [SerializeField] private Image _headerBackground;
    [SerializeField] private GameObject _hostInidicator;
    [SerializeField] private TextMeshProUGUI _currentPermissionsText;
    [SerializeField] private List<RemoteUserManagementSelectable> _userManagementSelectables;
    [SerializeField] private RemoteUserManagementToggle _spectateToggle;
    [SerializeField] private CommentsPermissionsDropdown _commentsDropdown;
    [SerializeField] private GameObject _dropDownArrow;
    [SerializeField] private ShowOnHoverBehaviour _hoverBehaviour;

    private Dictionary<ClientNetworkBehaviour, RemoteUserManagementPanelEntry> _connectedUserEntries =
        new Dictionary<ClientNetworkBehaviour, RemoteUserManagementPanelEntry>();

    private List<RemoteUserManagementPanelEntry> _unusedEntries = new List<RemoteUserManagementPanelEntry>();
    private NetworkClientMain _networkClientMain;
    private MultiUserConnectionsManager _multiUserConnectionsManager;
    private MultiUserSpectate _multiUserSpectate;
    private bool _isHost;
    private ClientNetworkBehaviour _currentClient;
    private ClientNetworkBehaviour _currentSpectatedUser;

    public void Initialise()
    {
        InitialisePanel();

        _networkClientMain = BaseNetworkClientMain.Instance;
        _networkClientMain.OnPresenterStateChange += OnPresenterStateChanged;
        OnPresenterStateChanged(_networkClientMain.IsPresenter);

        _multiUserConnectionsManager = MultiUserConnectionsManager.Instance;
        // Users who were already connected are listed before the connect events are hooked up, so
        // each one is added exactly once.
        InitializeConnectionsListing(_multiUserConnectionsManager.GetCurrentConnections());
        _multiUserConnectionsManager.UserConnected += OnUserConnected;
        _multiUserConnectionsManager.UserDisconnected += OnUserDisconnected;

        _multiUserSpectate = MultiUserSpectate.Instance;
        if (_multiUserSpectate != null)
        {
            _multiUserSpectate.RemoteUserSpectateModeChanged += OnSpectateModeChanged;
        }

        _listPage.SetActive(true);
        _individualPage.SetActive(false);
        SetPanelIsShowing(false);
    }

    public override void DestroyPanel()
    {
        // Unassign all callbacks
        if (_networkClientMain != null)
        {
            _networkClientMain.OnPresenterStateChange -= OnPresenterStateChanged;
        }

        if (_multiUserConnectionsManager != null)
        {
            _multiUserConnectionsManager.UserConnected -= OnUserConnected;
            _multiUserConnectionsManager.UserDisconnected -= OnUserDisconnected;
        }

        if(_multiUserSpectate != null)
        {
            _multiUserSpectate.RemoteUserSpectateModeChanged -= OnSpectateModeChanged;    
        }
        ClearSelectedUser();
        _currentSpectatedUser = null;

        base.DestroyPanel();
    }

    /// <summary>
    /// Method from ICommentsPermission. Handles the permission callback from the CommentPermissionsDropdown
    /// </summary>
    /// <param name="permissions">The new setting chosen</param>
    public void SetCommentsPermissions(CommentsPermissions permissions)
    {
        //Set it on the server
        _currentClient.RemoteUser.SetUserCommentsPermissions(permissions);
    }

    /// <summary>
    /// Map the remote users management data (name, settings, etc...) values to the UI
    /// </summary>
    /// <param name="clientBehaviour">The remote user being spectated</param>
    public void SelectUser(ClientNetworkBehaviour clientBehaviour)
    {
        _currentClient = clientBehaviour;
        RemoteUserBehaviour clientRemoteUser = clientBehaviour.RemoteUser;

        _listPage.SetActive(false);

        _individualPage.SetActive(true);

        _usernameText.text = clientRemoteUser.UserName;
        _devicePlatformImage.sprite = _currentClient.RemoteUser.DevicePlatformSprite;

        if (clientRemoteUser.IsRemoteUserHost)
        {
            _headerBackground.color = _hostColor;
        }
        else
        {
            _headerBackground.color = _passiveUserColour;
        }

        _hostInidicator.SetActive(clientRemoteUser.IsRemoteUserHost);

        foreach (var managementSelectable in _userManagementSelectables)
        {
            managementSelectable.HostStateChanged(_isHost);
        }

        CommentsPermissions currentClientsCommentPermissions =  _currentClient.UserCommentsPermissions;

        // The host always shows as having edit rights, and the hover menu for changing permissions
        // is hidden for the host.
        if (clientRemoteUser.IsRemoteUserHost)
        {
            currentClientsCommentPermissions = CommentsPermissions.Edit;
            _hoverBehaviour.HideObjects();
        }

        _hoverBehaviour.enabled = _isHost;
         _dropDownArrow.SetActive(_isHost);

        _commentsDropdown.ChangeCommentsPermissionDisplayState(currentClientsCommentPermissions);

        // Unsubscribing first stops the handler from stacking when the same user is selected
        // again.
        clientRemoteUser.HostStatusChanged -= OnRemoteUserHostStatusChanged;
        clientRemoteUser.HostStatusChanged += OnRemoteUserHostStatusChanged;

        _spectateToggle.SetToggleState(clientBehaviour == _currentSpectatedUser);
    }

    /// <summary>
    /// Back Button Pressed
    /// </summary>
    public void OnBackButtonPressed()
    {
        ClearSelectedUser();
    }

    /// <summary>
    /// SwapHost Button Pressed
    /// </summary>
    public void OnSwapHostButtonPressed()
    {
        _currentClient.RemoteUser.PromoteUserToHost();
    }

    /// <summary>
    /// TeleportToUser Button Pressed
    /// </summary>
    public void OnTeleportToUserButtonPressed()
    {
        _currentClient.RemoteUser.TeleportToThisUser();
    }

    public void OnSpectateTogglePressed(bool spectateState)
    {
        Debug.LogError($"Spectate on {_currentClient.RemoteUser.UserName} set to {spectateState}");
        if (spectateState)
        {
            _multiUserSpectate.StartSpectatingUser(_currentClient);
        }
        else
        {
            _multiUserSpectate.StopSpectating();
        }
    }

    private void InitializeConnectionsListing(
        Dictionary<ulong, ClientNetworkBehaviour> initialConnectionListing)
    {
        foreach (KeyValuePair<ulong, ClientNetworkBehaviour> user in initialConnectionListing)
        {
            OnUserConnected(user.Value);
        }

        SetNoUsersBlockingPanelState();
    }

    /// <summary>
    /// Implemented method. Create new remote user panel entry for connected users(not local user) and populate
    /// their information
    /// </summary>
    /// <param name="user">The remote user data</param>
    private void OnUserConnected(ClientNetworkBehaviour user)
    {
        // The local user never gets an entry, so an empty list means there is no one else in the
        // session.
        if (user.IsLocalPlayer || _connectedUserEntries.ContainsKey(user))
        {
            return;
        }

        RemoteUserManagementPanelEntry newEntry = null;
        // Entries from users who disconnected are reused before any new ones are created.
        if (_unusedEntries.Count > 0)
        {
            newEntry = _unusedEntries[0];
            _unusedEntries.RemoveAt(0);
        }

        if (newEntry == null)
        {
            //Create a new panel entry
            newEntry = Instantiate(_remoteUserEntry, _contentArea);
        }

        //Initialize it with the remote user's name, settings, etc...
        newEntry.SetEntryData(user, _isHost, this);

        //Add them to our dictionary of connected users
        _connectedUserEntries.Add(user, newEntry);

        //Update if we need to display a blocking panel if no users besides local user
        SetNoUsersBlockingPanelState();
    }

    /// <summary>
    /// Implemented method. Remove remote user panel entry for disconnected users.
    /// </summary>
    /// <param name="user">The remote user data</param>
    private void OnUserDisconnected(ClientNetworkBehaviour user)
    {
        if (!_connectedUserEntries.ContainsKey(user))
        {
            return;
        }

        if (_currentClient == user)
        {
            // The selection is cleared before the entry is removed so that its host status handler
            // is detached.
            ClearSelectedUser();
        }

        //Remove entry for this user from the management panel
        var entry = _connectedUserEntries[user];
        _connectedUserEntries.Remove(user);

        if (entry == null)
        {
            Debug.LogError("Unable to locate existing remote user management panel entry");
            return;
        }

        //Clear the entry data
        entry.ClearEntryData();

        //Store it for reuse later
        _unusedEntries.Add(entry);

        //Update if we need to display a blocking panel if no users besides local user
        SetNoUsersBlockingPanelState();
    }

    private void OnPresenterStateChanged(bool isHost)
    {
        _isHost = isHost;

        foreach (KeyValuePair<ClientNetworkBehaviour, RemoteUserManagementPanelEntry> userEntry in _connectedUserEntries)
        {
            userEntry.Value.HostStateChanged(_isHost);
        }

        // The open user page is redrawn so that host-only controls follow the new role.
        if (_currentClient != null)
        {
            SelectUser(_currentClient);
        }

        _hostSettingsBar.SetActive(isHost);
    }

    private void OnSpectateModeChanged(ClientNetworkBehaviour clientNetworkBehaviour,  bool spectateState)
    {
        if (_connectedUserEntries.ContainsKey(clientNetworkBehaviour))
        {
            _connectedUserEntries[clientNetworkBehaviour].SpectateStateChanged(spectateState);
        }
        
        if (spectateState)
        {
            _currentSpectatedUser = clientNetworkBehaviour;
        }
        else
        {
            // Any stop event clears the tracked user, whichever user it came from.
            _currentSpectatedUser = null;
        }
    }

    private void OnRemoteUserHostStatusChanged(bool remoteUserIsHost)
    {
        SelectUser(_currentClient);
    }

    /// <summary>
    /// If there's no users a blocking panel will cover the list of users.
    /// </summary>
    private void SetNoUsersBlockingPanelState()
    {
        _noUsersBlockingPanel.SetActive(_connectedUserEntries.Count == 0);
    }

    private void ClearSelectedUser()
    {
        if (_currentClient != null)
        {
            _currentClient.RemoteUser.HostStatusChanged -= OnRemoteUserHostStatusChanged;
            _currentClient = null;
        }

        _individualPage.SetActive(false);
        _listPage.SetActive(true);
    }
}
