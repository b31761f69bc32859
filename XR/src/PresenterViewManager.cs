using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XRServer;

/// <summary>
/// Manager class for the PresenterView which provides clients with an overview of an active presenters perspective through a webrtc stream using either
/// the built-in client webrtc connection string, or an external client webrtc connection string for users on non-XR devices
/// </summary>
public class PresenterViewManager : MonoBehaviour
{
    #region PUBLIC VARS

    /// <summary>
    /// Main instance
    /// </summary>
    public static PresenterViewManager Instance;

    /// <summary>
    /// Enum defining the device presenter capabilities used to quickly determine platform usages
    /// </summary>
    public enum DevicePresenterCapability
    {
        All,
        ClientOnly,
        None
    }

    #endregion PUBLIC VARS

    #region SERIALIZED PRIVATE VARS

    [SerializeField] private int _maxAvailableConnections = 2;

    [Header("Presenter View Panel")]
    [SerializeField] private PresenterViewPanel _presenterViewPanel = null;
    [SerializeField] private RectTransform _detailsPanel = null;
    [SerializeField] private RectTransform _backgroundPanel = null;

    [Header("WebRTC Management")]
    [SerializeField] private WebRTCNetworkManager _webRTCNetworkManager = null;

    /// <summary>
    /// Overridable variable to define whether the device is capable of being the presenter and if its platform supports it
    /// This defaults to None, and is adjusted in editor for the HMD and Browser devices
    /// NOTE - Due to multiple UI panels, make sure there is only one panel prefab in the scene (For example if using the external manager prefab on the HMD device its active prefab will need to be deactivated and left as a variable)
    /// </summary>
    [Header("Device Override")]
    [SerializeField] private DevicePresenterCapability _devicePresenterCapability = DevicePresenterCapability.None;

    [Header("Host UI Elements")]
    [SerializeField] private GameObject _presenterInitialPanel = null;
    [SerializeField] private TextMeshProUGUI _presenterInitialPanelText = null;
    [SerializeField] private GameObject _presenterInitialPanelButtons = null;
    [SerializeField] private GameObject _presenterPanel = null;
    [SerializeField] private TextMeshProUGUI _presenterPanelHeaderText = null;
    [SerializeField] private TextMeshProUGUI _connectedCountText = null;
    [SerializeField] private GameObject _presenterDisconnectButton = null;
    [SerializeField] private GameObject _presenterRequestViewPanel = null;
    [SerializeField] private GameObject _presenterRequest = null;

    [Header("Client UI Elements")]
    [SerializeField] private GameObject _clientPanel = null;
    [SerializeField] private TextMeshProUGUI _clientPanelHeaderText = null;
    [SerializeField] private GameObject _clientRequestButton = null;
    [SerializeField] private GameObject _clientDisconnectButton = null;
    [SerializeField] private GameObject _presenterViewImage = null;

    #endregion SERIALIZED PRIVATE VARS

    #region PRIVATE VARS

    private string _currentWebRTCConnectionString = string.Empty;

    private int _currentConnectionCount = 0;
    private bool _isHost = false;
    private bool _connected = false;

    private List<ulong> _incomingViewRequests = new List<ulong>();

    private int _hostVideoWidth;
    private int _hostVideoHeight;

    /// <summary>
    /// Awaiting marks a request sent with no reply yet, so a presenter change or a change of
    /// session host can answer it locally as denied instead of leaving the panel waiting.
    /// </summary>
    private enum ClientState { None, Awaiting, Rejected, Connected }
    private ClientState _clientState;

    #endregion PRIVATE VARS

    #region UI EVENTS

    /// <summary>
    /// Called from the request view button which sends a server request
    /// </summary>
    public void RequestHostView()
    {
        _clientRequestButton.SetActive(false);
        BaseNetworkClientMain.Instance.LocalUserBehaviour.HostViewRequestServerRpc(BaseNetworkClientMain.Instance.LocalUserBehaviour.gameObject.NetworkID());
        _clientPanelHeaderText.text = "Awaiting Response";

        _clientState = ClientState.Awaiting;
    }

    /// <summary>
    /// Called on the presenter when a client requests the view, either queueing the request or rejecting it straight away
    /// </summary>
    /// <param name="clientNetworkID"></param>
    public void IncomingHostViewRequest(ulong clientNetworkID)
    {
        if (_isHost)
        {
            // A device that cannot present answers every request with a refusal, so the requester
            // never stays waiting.
            if (_devicePresenterCapability != DevicePresenterCapability.All)
            {
                HostViewRequestResponse(clientNetworkID, false);
                return;
            }

            // Before the server exists, requests are queued and the begin or deny buttons are
            // shown. While it is establishing, requests are queued without any limit check. Once
            // established, a request is queued only below the connection limit; for example, with
            // a limit of 2 and 2 viewers it is refused at once.
            if (_webRTCNetworkManager.WebRTCServerState != WebRTCNetworkManager.ServerState.Established && _webRTCNetworkManager.WebRTCServerState != WebRTCNetworkManager.ServerState.Establishing)
            {
                _presenterInitialPanelText.text = "Requests Pending";
                _presenterInitialPanelButtons.SetActive(true);
                CreateViewRequestEntry(clientNetworkID);
            }
            else if (_webRTCNetworkManager.WebRTCServerState == WebRTCNetworkManager.ServerState.Establishing)
                CreateViewRequestEntry(clientNetworkID);
            else if (_currentConnectionCount < _maxAvailableConnections)
                CreateViewRequestEntry(clientNetworkID);
            else
                HostViewRequestResponse(clientNetworkID, false);
        }
    }

    /// <summary>
    /// Called by the begin presenting request button for creating the webrtc server
    /// </summary>
    public void BeginWebRTCNetworkRequest()
    {
        _presenterInitialPanel.SetActive(false);
        _presenterInitialPanelButtons.SetActive(false);
        _presenterInitialPanelText.text = "Awaiting Requests";

        _presenterPanel.SetActive(true);
        _presenterPanelHeaderText.text = "Establishing Server";
        // The connection string is derived from the session name, so every viewer in the same
        // session is handed the same stream identifier.
        _currentWebRTCConnectionString = MultiUserGlobals.SessionName + "-Network";
        // Zero width and height are passed when hosting, because the host sends its own feed size
        // with each reply instead.
        StartCoroutine(_webRTCNetworkManager.ConnectToNetwork(true, _currentWebRTCConnectionString, 0, 0));
    }

    /// <summary>
    /// Called by the deny stream button rejecting the potential host request and returning to the original menu
    /// </summary>
    public void RejectWebRTCNetworkRequest()
    {
        _presenterInitialPanel.SetActive(true);
        _presenterInitialPanelButtons.SetActive(false);
        _presenterInitialPanelText.text = "Awaiting Requests";

        RejectAllRequests();
    }

    /// <summary>
    /// Called from the 1 time host response for the request or waiting acceptance for a specific client, which either connects to the webrtc stream, or presents a denied message
    /// </summary>
    /// <param name="connectionReady"></param>
    /// <param name="connectionString"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    public void ConnectToWebRTC(bool connectionReady, string connectionString, int width, int height)
    {
        if (connectionReady)
        {
            _clientPanelHeaderText.text = "Connecting to Server";
            _currentWebRTCConnectionString = connectionString;
            _hostVideoWidth = width;
            _hostVideoHeight = height;
            StartCoroutine(_webRTCNetworkManager.ConnectToNetwork(false, _currentWebRTCConnectionString, width, height));
            // The client is marked connected as soon as the connection starts; the viewer count
            // callback later confirms success or reports failure.
            _clientState = ClientState.Connected;
        }
        else
        {
            _clientRequestButton.SetActive(true);
            _currentWebRTCConnectionString = string.Empty;
            _hostVideoWidth = 0;
            _hostVideoHeight = 0;
            _clientPanelHeaderText.text = "Request Denied";
            _clientState = ClientState.None;
        }
    }

    /// <summary>
    /// Called by the manager to disconnect from either the host or client, destroying the peer webrtc server and reverting back to a base state if host, or an inactive state if client
    /// </summary>
    public void DisconnectFromWebRTC()
    {
        _currentWebRTCConnectionString = string.Empty;
        _webRTCNetworkManager.Disconnect();

        // The host side resets only on a device that can present. A host on a client-only device
        // falls through, leaving its client panel as it was.
        if (_isHost && _devicePresenterCapability == DevicePresenterCapability.All)
        {
            _presenterInitialPanel.SetActive(true);
            _presenterInitialPanelButtons.SetActive(false);
            _presenterInitialPanelText.text = "Awaiting Requests";

            _presenterPanel.SetActive(false);
            _currentConnectionCount = 0;
            _connectedCountText.text = _currentConnectionCount.ToString();

            RejectAllRequests();

            _presenterRequestViewPanel.SetActive(false);
        }
        else if (_devicePresenterCapability != DevicePresenterCapability.None)
        {
            _currentConnectionCount = 0;
            _clientDisconnectButton.SetActive(false);
            _clientRequestButton.SetActive(true);
            _clientPanelHeaderText.text = "Request Presenter View";
            _presenterViewImage.SetActive(false);
            // Coroutines cannot start on an inactive object, and this is also reached from
            // OnDestroy, so the resize is skipped then.
            if (gameObject.activeInHierarchy)
                StartCoroutine(ResizeCanvas());
        }

        _clientState = ClientState.None;
    }

    #endregion UI EVENTS

    #region PRESENTER CHANGED EVENTS

    private void PresenterStateChanged(bool newState)
    {
        // Losing the presenter role rejects all queued requests and tears down any server that
        // exists or is being built. A non-host that was viewing drops its stream, and one still
        // awaiting a reply is told it was denied.
        if (_isHost && !newState && _devicePresenterCapability == DevicePresenterCapability.All)
        {
            RejectAllRequests();
            _presenterRequestViewPanel.SetActive(false);

            if (_webRTCNetworkManager.WebRTCServerState == WebRTCNetworkManager.ServerState.Established || _webRTCNetworkManager.WebRTCServerState == WebRTCNetworkManager.ServerState.Establishing)
            {
                _currentConnectionCount = 0;
                _webRTCNetworkManager.Disconnect();
            }
        }
        else if (_currentConnectionCount > 0 && _devicePresenterCapability != DevicePresenterCapability.None)
        {
            _currentConnectionCount = 0;
            _webRTCNetworkManager.Disconnect();
        }
        else if (_clientState == ClientState.Awaiting)
            ConnectToWebRTC(false, "", 0, 0);

        // The new role is stored only after the cleanup above, because that cleanup has to test
        // the previous role.
        _isHost = newState;
        _clientState = ClientState.None;

        switch (_devicePresenterCapability)
        {
            case DevicePresenterCapability.All:
                _presenterInitialPanel.SetActive(_isHost);
                _presenterPanel.SetActive(false);
                _clientPanel.SetActive(!_isHost);
                break;

            case DevicePresenterCapability.ClientOnly:
                _clientPanel.SetActive(!_isHost);
                if (_isHost) _presenterViewPanel.SetPanelIsShowing(false);
                break;
        }
    }

    #endregion PRESENTER CHANGED EVENTS

    #region WEBRTC EVENTS

    /// <summary>
    /// Called when the server is changed, being adjusted upon creation, connection, disconnection or failure.
    /// If established it allows the defined presenter to start accepting requests.
    /// If failure it rejects all current requests and sends the user back to the default state.
    /// </summary>
    /// <param name="serverState"></param>
    private void ServerStateChanged(WebRTCNetworkManager.ServerState serverState)
    {
        switch (serverState)
        {
            case WebRTCNetworkManager.ServerState.None:
            case WebRTCNetworkManager.ServerState.Failed:
                _currentWebRTCConnectionString = string.Empty;

                // The list is copied because HostViewRequestResponse removes each entry from the
                // list being looped over.
                foreach (ulong requestRef in new List<ulong>(_incomingViewRequests))
                {
                    // The ID is narrowed to uint before being sent back, so IDs above the uint
                    // range would be answered under a different ID.
                    uint playerNetworkID = (uint)requestRef;
                    HostViewRequestResponse(playerNetworkID, false);
                }

                _incomingViewRequests.Clear();

                // Children are destroyed from the last index down, so the indices still to visit
                // stay valid during the loop.
                for (int i = _presenterRequestViewPanel.transform.childCount - 1; i >= 0; i--)
                {
                    Destroy(_presenterRequestViewPanel.transform.GetChild(i).gameObject);
                }

                // None and Failed share this branch, so an ordinary shutdown also shows the
                // failure text.
                _presenterPanelHeaderText.text = "Server Creation Failed";
                _presenterDisconnectButton.SetActive(false);
                _clientPanelHeaderText.text = "Disconnected From Server";
                _clientDisconnectButton.SetActive(false);
                _clientRequestButton.SetActive(true);
                _clientState = ClientState.None;
                break;

            case WebRTCNetworkManager.ServerState.Establishing:
                break;

            case WebRTCNetworkManager.ServerState.Established:
                _presenterRequestViewPanel.SetActive(true);
                _presenterDisconnectButton.SetActive(true);
                _presenterPanelHeaderText.text = "Server Established";
                break;
        }
    }

    /// <summary>
    /// Called when a new user has connected, increasing the amount displayed to the host.
    /// If the connection fails, this instead disconnects the connection and returns to standard availability state.
    /// </summary>
    /// <param name="connectedUsersCount"></param>
    private void ConnectedUsersCountChanged(int connectedUsersCount)
    {
        if (_isHost)
        {
            if (connectedUsersCount <= 0)
            {
                // A negative count is how the WebRTC manager reports a failed connection. It is
                // clamped to 0 before being displayed.
                if (connectedUsersCount < 0)
                {
                    Debug.LogError("PresenterView - WebRTC Host Connection Failed");
                    RejectWebRTCNetworkRequest();
                    connectedUsersCount = 0;
                }
                else
                    _clientPanelHeaderText.text = "Awaiting Requests";
            }
            else
                _clientPanelHeaderText.text = "Streaming View";

            _currentConnectionCount = connectedUsersCount;
            _connectedCountText.text = _currentConnectionCount.ToString();
        }
        else
        {
            if (connectedUsersCount <= 0)
            {
                if (connectedUsersCount < 0)
                {
                    Debug.LogError("PresenterView - WebRTC Client Connection Failed");
                    DisconnectFromWebRTC();
                    return;
                }
                else
                {
                    DisconnectFromWebRTC();
                }
            }
            else
            {
                _clientPanelHeaderText.text = "Connected";
                _currentConnectionCount = connectedUsersCount;
                _clientDisconnectButton.SetActive(true);
                _presenterViewImage.SetActive(true);
                StartCoroutine(ResizeCanvas());
            }
        }
    }

    #endregion WEBRTC EVENTS

    #region MISC

    private void CreateViewRequestEntry(ulong clientNetworkID)
    {
        _incomingViewRequests.Add(clientNetworkID);
        
        GameObject requestHandler = Instantiate(_presenterRequest, _presenterRequestViewPanel.transform);
        // The ID is captured in each closure, so every entry's buttons answer only their own
        // requester.
        requestHandler.GetComponent<PresenterViewRequestHandler>().SetPresenterViewRequestHandler(clientNetworkID.ToString(), () => { HostViewRequestResponse(clientNetworkID, false); }, () => { HostViewRequestResponse(clientNetworkID, true); });
    }

    /// <summary>
    /// Called by the host after a request is accepted or denied
    /// </summary>
    /// <param name="clientNetworkID"></param>
    /// <param name="accepted"></param>
    private void HostViewRequestResponse(ulong clientNetworkID, bool accepted)
    {
        _incomingViewRequests.Remove(clientNetworkID);

        // Check if we really want to accept
        if (accepted && _currentConnectionCount >= _maxAvailableConnections)
            accepted = false;

        // The reply always carries the current connection string and feed size, even when it is a
        // refusal.
        BaseNetworkClientMain.Instance.LocalUserBehaviour.HostViewResponseServerRpc(clientNetworkID, accepted, _currentWebRTCConnectionString, _webRTCNetworkManager.GetVideoFeedWidth(), _webRTCNetworkManager.GetVideoFeedHeight());
    }

    /// <summary>
    /// Called when the host is destroying itself, rejects all requests including those not currently accepted
    /// </summary>
    private void RejectAllRequests()
    {
        foreach (ulong requestRef in new List<ulong>(_incomingViewRequests))
        {
            uint playerNetworkID = (uint)requestRef;
            HostViewRequestResponse(playerNetworkID, false);
        }

        _incomingViewRequests.Clear();

        for (int i = _presenterRequestViewPanel.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(_presenterRequestViewPanel.transform.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Called once a new connection has established to adjust the canvas size accordingly
    /// </summary>
    /// <returns></returns>
    private IEnumerator ResizeCanvas()
    {
        // Waiting until the end of the frame lets the layout update the background size before it
        // is copied into the details panel.
        yield return new WaitForEndOfFrame();
        _detailsPanel.sizeDelta = new Vector2 (_detailsPanel.sizeDelta.x, _backgroundPanel.sizeDelta.y);
    }

    #endregion MISC

    #region BASE BEHAVIOURS

    /// <summary>
    /// Make sure to clear out the requests if the host is changed
    /// </summary>
    private void OnHostChanged()
    {
        // A reply can never arrive from the old host, so a pending request is closed locally as
        // denied.
        if(_clientState == ClientState.Awaiting)
        {
            ConnectToWebRTC(false, "", 0, 0);
            _clientState = ClientState.None;
        }
    }

    private void Start()
    {
        // Only the first instance becomes Instance; later ones stay in the scene but are not
        // registered.
        if (Instance == null)
            Instance = this;

        // When the user changes presenter state, update
        BaseNetworkClientMain.Instance.OnPresenterStateChange += PresenterStateChanged;
        _isHost = BaseNetworkClientMain.Instance.IsPresenter;

        MultiUserConnectionsManager.Instance.SessionHostChanged += OnHostChanged;

        // With the feature disabled, the capability is forced to None and returns before the
        // WebRTC callbacks are assigned, so no stream events reach this manager.
        if (PreferenceManager.Instance.EnablePresenterView)
        {
            switch (_devicePresenterCapability)
            {
                case DevicePresenterCapability.All:
                    _presenterInitialPanel.SetActive(_isHost);
                    _clientPanel.SetActive(!_isHost);
                    break;

                case DevicePresenterCapability.ClientOnly:
                    _clientPanel.SetActive(!_isHost);
                    break;
            }

            _presenterViewPanel.Initialise();
        }
        else
        {
            _devicePresenterCapability = DevicePresenterCapability.None;
            return;
        }

        // Subscribe to PresenterView webrtc events
        _webRTCNetworkManager.ConnectedUsersCountChanged = ConnectedUsersCountChanged;
        _webRTCNetworkManager.ServerStateChanged = ServerStateChanged;
    }

    private void OnDestroy()
    {
        // Disconnecting first makes sure the stream is torn down before the callbacks are cleared
        // and the panel is destroyed.
        DisconnectFromWebRTC();

        _webRTCNetworkManager.ConnectedUsersCountChanged = null;
        _webRTCNetworkManager.ServerStateChanged = null;

        _presenterViewPanel.DestroyPanel();
        BaseNetworkClientMain.Instance.OnPresenterStateChange -= PresenterStateChanged;
        MultiUserConnectionsManager.Instance.SessionHostChanged -= OnHostChanged;
    }

    #endregion BASE BEHAVIOURS
}
