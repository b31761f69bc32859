/*
 * Runs the client side of a multi-user session as a single shared instance. Start resolves the
 * server host, points the Unity transport at it and starts the Netcode client; network callbacks
 * then update the connection flags that the read-only properties expose. Other components register
 * the local user, experience and pointer behaviours here, and the class relays presenter,
 * comments-permission and comments-changed notifications to event subscribers. A state request
 * made before the local user exists is held and sent once SetLocalUser supplies that user. A
 * coroutine disconnects if no presenter state arrives within ten seconds of starting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.Checklists;
using Solrelia.PathAnalysis;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using XR.External;
using XRServer;
using CommentsPermissions = XRServer.CommentsPermissions;

public abstract class BaseNetworkClientMain : MonoBehaviour
{
    [SerializeField]
    private GameObject _spectatingUserPrefab;

    public GameObject SpectatingUserPrefab => _spectatingUserPrefab;

    [Header("Networking")]
    [SerializeField]
    private NetworkManager _networkManager;
    [SerializeField]
    private UnityTransport _unityTransport;
    [SerializeField]
    private global::MultiUserClient.ClientManager _clientManager;
    [SerializeField]
    protected Transform networkContainer;

    [Header("Connected Users")]
    [SerializeField]
    private GameObject remoteUserPrefab;
    [SerializeField]
    private GameObject localUserPrefab;

    /// <summary>
    /// Seconds between pose checks by each local user's repeating sender, read through UpdateTime;
    /// 0.1 gives ten checks per second.
    /// </summary>
    [Header("Synchronisation settings")]
    [SerializeField]
    private float updateTime = 0.1f;

    [Header("Section Box Updater")]
    [SerializeField]
    private SectionBoxUpdater _sectionBoxUpdater;

    // Network
    bool _isConnecting = true;
    /// <summary>
    /// _isConnecting starts true and is cleared by the first connect, disconnect, stop or transport
    /// failure. _isConnected is set only by ClientConnected and is cleared by Disconnect and by
    /// every shutdown callback.
    /// </summary>
    bool _isConnected;

    /// <summary>
    /// Set by the first instance to wake; Awake removes any later instance's component.
    /// </summary>
    public static NetworkClientMain Instance { get; private set; }
    public bool IsConnecting => _isConnecting;
    public bool IsConnected => _isConnected;
    public bool HasShutdown { get; private set; }
    bool _isError;
    public bool IsError => _isError;
    public bool IsPresenter { get; private set; }
    string _error = string.Empty;
    public string Error => _error;
    public GameObject RemoteUserPrefab => remoteUserPrefab;
    public GameObject LocalUserPrefab => localUserPrefab;
    public float UpdateTime => updateTime;
    private string userName = "Name";
    public string Name => userName;

    public UserNetworkBehaviour LocalUserBehaviour => _localUserBehaviour;
    UserNetworkBehaviour _localUserBehaviour;

    public ICADModel ModelBehaviour { get; set; }

    public ClientNetworkedBehaviour ExperienceBehaviour => _networkedBehaviour;
    ClientNetworkedBehaviour _networkedBehaviour;

    public List<PointerBehaviour> PointerBehaviours => _pointerBehaviours;
    List<PointerBehaviour> _pointerBehaviours = new();

    /// <summary>
    /// A state request waiting for the local user. While it stays true, each SetLocalUser call
    /// sends a request.
    /// </summary>
    bool _requestState;

    /// <summary>
    /// Set only by SetPresenterState. MonitorStart treats it still being false after ten seconds as
    /// lost communication.
    /// </summary>
    bool _hasStarted = false;

    /// <summary>
    /// Each subscriber list is invoked by its matching method below and null-checked first, so with
    /// no listeners nothing happens.
    /// </summary>
    public System.Action<bool> OnPresenterStateChange;
    public System.Action<CommentsPermissions> OnCommentsPermissionsChanged;
    public System.Action OnNotifyCommentsChanged;
    public System.Action<ulong, bool> OnNotifyCommentsChangedWithID;

    /// <summary>
    /// Does nothing unless connected. Otherwise it clears the error flag and connected state before
    /// shutting the NetworkManager down.
    /// </summary>
    public void Disconnect()
    {
        if (PreferenceManager.Instance.IsVerboseDebug)
            Debug.LogFormat("NetworkClientMain.Disconnect isConnected={0}", _isConnected);
        if (_isConnected)
        {
            _isError = false;
            _isConnected = false;
            _networkManager.Shutdown(true);
        }
    }

    /// <summary>
    /// Hands the presenter role to client Id unless unsaved work blocks it. An unsaved checklist is
    /// told to exit and this request is dropped, so the caller must ask again. Unsaved path
    /// analysis shows a warning and drops the request, but once the manager reports that warning as
    /// already shown, it no longer blocks. When the hand-over goes ahead, local model and pointer
    /// hosting is switched off before the server RPC, so the model stops sending its transform.
    /// </summary>
    public void ChangeHost(ulong Id)
    {
        bool canPassHost = true;

        if (ChecklistsManager.Instance != null && ChecklistsManager.Instance.HasUnsavedChecklist())
        {
            Debug.LogWarning("Change Host Request intercepted - unsaved checklist content");

            ChecklistsManager.Instance.ExitChecklist(true);

            canPassHost = false;
        }

        if (PathAnalysisManager.Instance != null && PathAnalysisManager.Instance.HasUnsavedChanges && !PathAnalysisManager.Instance.ChangeHostUnsavedRecordingsWarningHasShown)
        {
            Debug.LogWarning("Change Host Request intercepted - unsaved path analysis content");

            PathAnalysisManager.Instance.ShowChangeHostUnsavedRecordingsWarning();

            canPassHost = false;
        }

        Debug.Log($"[NetworkClientMain] ChangeHost({Id}) canPassHost={canPassHost}");

        if (canPassHost)
        {
            ((CadModelBehaviour)ModelBehaviour).IsHosting = false;
            foreach (var pointerBehaviour in _pointerBehaviours)
            {
                pointerBehaviour.IsHosting = false;
            }

            _localUserBehaviour.SetHostServerRpc(Id);
        }
    }

    /// <summary>
    /// Called with the local user's network behaviour; a request stored earlier by RequestState is
    /// sent now.
    /// </summary>
    public void SetLocalUser(UserNetworkBehaviour userBehaviour)
    {
        _localUserBehaviour = userBehaviour;
        if (_requestState)
        {
            _localUserBehaviour.RequestStateServerRpc();
        }
    }

    public void SetNetworkedBehaviour(ClientNetworkedBehaviour networkedBehaviour)
    {
        _networkedBehaviour = networkedBehaviour;
    }

    public void AddPointerBehaviour(PointerBehaviour pointerBehaviour)
    {
        _pointerBehaviours.Add(pointerBehaviour);
    }

    /// <summary>
    /// Receives the presenter decision for the local user and marks that the server has answered,
    /// which stops MonitorStart from disconnecting. Listeners are told first. Then, only when
    /// becoming presenter, hosting is enabled on the model (if set) and on every registered
    /// pointer. Passing false changes no hosting flags; ChangeHost clears them when handing the
    /// role away.
    /// </summary>
    public void SetPresenterState(bool isPresenter)
    {
        Debug.Log($"[NetowrkClientMain] SetPresenterState({isPresenter}) ModelBehaviour={ModelBehaviour}");

        _hasStarted = true;

        IsPresenter = isPresenter;
        if (OnPresenterStateChange != null)
        {
            OnPresenterStateChange(isPresenter);
        }

        if (isPresenter)
        {
            if (ModelBehaviour != null)
            {
                ((CadModelBehaviour)ModelBehaviour).IsHosting = true;
            }

            foreach (var pointerBehaviour in _pointerBehaviours)
            {
                pointerBehaviour.IsHosting = true;
            }
        }
    }

    /// <summary>
    /// With the local user known, true sends the request at once and leaves the stored flag
    /// unchanged; without that user, true is stored for SetLocalUser. False always clears the
    /// stored flag, which cancels a pending request but not one already sent. Example:
    /// CadModelBehaviour passes false for layout and review experiences, so a request stored
    /// earlier is dropped.
    /// </summary>
    public void RequestState(bool request = true)
    {
        if (request)
        {
            if (_localUserBehaviour != null)
            {
                _localUserBehaviour.RequestStateServerRpc();
            }
            else
            {
                _requestState = request;
            }
        }
        else
        {
            _requestState = request;
        }
    }

    public void ChangeUserCommentsPermissions(ulong Id, CommentsPermissions permissions)
    {
        _localUserBehaviour.SetUserCommentsPermissionsServerRpc(Id, permissions);
    }

    public void CommentsPermissionsChanged(CommentsPermissions permissions)
    {
        if (OnCommentsPermissionsChanged != null)
        {
            OnCommentsPermissionsChanged(permissions);
        }
    }

    public void NotifyCommentsChanged()
    {
        if (OnNotifyCommentsChanged != null)
        {
            OnNotifyCommentsChanged();
        }
    }

    public void NotifyCommentsChanged(ulong clientID, bool commentsListingChanged)
    {
        if (OnNotifyCommentsChangedWithID != null)
        {
            OnNotifyCommentsChangedWithID(clientID, commentsListingChanged);
        }
    }

    /// <summary>
    /// Ends the connecting phase and reports the session join to the web client. The returned task
    /// is not awaited, so this callback does not wait for it.
    /// </summary>
    void ClientConnected(ulong connection)
    {
        Debug.Log($"Client Connected With ID {connection}");
        _isConnecting = false;
        _isConnected = true;
        WebClientManager.Instance.NotifyConnectToSessionAsync(XR.General.MachineID.GetID(), MultiUserGlobals.SessionName);
    }

    /// <summary>
    /// Disconnect and client stop both mark the client as shut down and tell MultiUserManager.
    /// Transport failure and server stop below set the same flags without that notice.
    /// </summary>
    void ClientDisconnected(ulong connection)
    {
        if (PreferenceManager.Instance.IsVerboseDebug)
            Debug.Log($"Client Disconnected With ID {connection}");
        if (_isConnecting)
        {
            _isConnecting = false;
        }

        HasShutdown = true;
        _isConnected = false;
        MultiUserManager.Instance.ClientDisconnected();
    }

    /// <summary>
    /// Transport failure is the only path that raises IsError, and Disconnect is the only place
    /// that clears it.
    /// </summary>
    void NetworkFailure()
    {
        if (PreferenceManager.Instance.IsVerboseDebug)
            Debug.Log("[Network] Network Failure");
        _isError = true;
        _isConnecting = false;
        HasShutdown = true;
        _isConnected = false;
    }

    void ClientStopped(bool value)
    {
        if (PreferenceManager.Instance.IsVerboseDebug)
            Debug.Log($"Client Stopped ({value})");
        if (_isConnecting)
        {
            _isConnecting = false;
        }

        HasShutdown = true;
        _isConnected = false;
        MultiUserManager.Instance.ClientDisconnected();
    }

    void ServerStopped(bool value)
    {
        if (PreferenceManager.Instance.IsVerboseDebug)
            Debug.Log($"[Network] Server Stopped {value}");
        _isConnecting = false;
        HasShutdown = true;
        _isConnected = false;
    }

    /// <summary>
    /// Polls once per frame for up to ten seconds of scaled game time, waiting for
    /// SetPresenterState. On timeout it stores a message in Error and disconnects if still
    /// connected; if the client never connected, only the message is set.
    /// </summary>
    IEnumerator MonitorStart()
    {
        var timeout = Time.time + 10;
        while (!_hasStarted && Time.time < timeout)
        {
            yield return null;
        }
        if (!_hasStarted)
        {
            _error = "Communication with the server has been lost.";
            if (_isConnected)
            {
                Disconnect();
            }
        }
    }

    /// <summary>
    /// A duplicate destroys only this component, not its GameObject. The cast throws if this
    /// component is not a NetworkClientMain.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = (NetworkClientMain)this;
        }
        else
        {
            Destroy(this);
        }
    }

    /// <summary>
    /// Callbacks are subscribed and the transport address is set before StartClient, so the connect
    /// callback cannot fire before its handler is attached.
    /// </summary>
    protected virtual void Start()
    {
        userName = MultiUserGlobals.AvatarData.userName;
        if (PreferenceManager.Instance.IsVerboseDebug)
            Debug.LogFormat("NetworkClientMain.Start Connecting to server {0}:{1}", WebClientManager.Instance.HostName, MultiUserGlobals.Port);
        ClientServerManager.CreateInstance(_clientManager);
        _networkManager.OnClientConnectedCallback += ClientConnected;
        _networkManager.OnClientDisconnectCallback += ClientDisconnected;
        _networkManager.OnClientStopped += ClientStopped;
        _networkManager.OnServerStopped += ServerStopped;
        _networkManager.OnTransportFailure += NetworkFailure;

        // URL connection info doesn't seem to be supported 
        // so get the host addresses, select v4 and use it. Quest will select
        // v6 but doesn't support connecting using it (says gpt).
        var hostAddress = WebClientManager.Instance.HostName;
        // If the DNS lookup fails, the exception is logged and hostAddress stays the raw host
        // name.
        System.Net.IPAddress[] addresses = null;
        try
        {
            addresses = System.Net.Dns.GetHostAddresses(WebClientManager.Instance.HostName);
        }
        catch (System.Net.Sockets.SocketException e)
        {
            Debug.LogWarning($"[Network] Could not resolve {WebClientManager.Instance.HostName}: {e.Message}");
        }
        if (addresses != null && addresses.Length > 0)
        {
            foreach (var a in addresses)
            {
                if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    hostAddress = a.ToString();
                    break;
                }

                if (a.IsIPv4MappedToIPv6)
                {
                    hostAddress = a.MapToIPv4().ToString();
                    break;
                }
            }
        }
        Debug.Log($"[Network] Setting URL {WebClientManager.Instance.HostName}.{MultiUserGlobals.Port} ({hostAddress})");
        // The ushort cast keeps only the low 16 bits, so a port above 65535 wraps; 70000 becomes
        // 4464.
        _unityTransport.SetConnectionData(hostAddress, (ushort)MultiUserGlobals.Port);

        // MonitorStart runs only when StartClient succeeds. On failure only an error is logged,
        // and _isConnecting stays true.
        if (_networkManager.StartClient())
        {
            Debug.Log("Starting client network...");
            StartCoroutine(MonitorStart());
        }
        else
        {
            Debug.LogError("Failed to start client network");
        }
    }

    /// <summary>
    /// Removes the five handlers added in Start, then destroys the NetworkManager's whole
    /// GameObject, so the network stack does not outlive this component.
    /// </summary>
    void OnDestroy()
    {
        _networkManager.OnClientConnectedCallback -= ClientConnected;
        _networkManager.OnClientDisconnectCallback -= ClientDisconnected;
        _networkManager.OnClientStopped -= ClientStopped;
        _networkManager.OnServerStopped -= ServerStopped;
        _networkManager.OnTransportFailure -= NetworkFailure;
        Destroy(_networkManager.gameObject);
    }
}
