using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Byn.Awrtc;
using Byn.Awrtc.Unity;
using UnityEngine.UI;
using Unity.Profiling;

/// <summary>
/// Wraps one Byn.Awrtc media network (host serves video, client receives it) plus a listening call;
/// its Action fields are the only way events reach other components.
/// </summary>
public class WebRTCNetworkHandler : MonoBehaviour
{
    public string _signalingUrl = "ws://signaling.because-why-not.com/callapp";
    public string _secureSignalingUrl = "wss://signaling.because-why-not.com/callapp";
    public string _iceServer = "stun:stun.because-why-not.com:443";
    public string _iceServerUser = "";
    public string _iceServerPassword = "";
    public string _iceServer2 = "stun:stun.l.google.com:19302";

    [SerializeField]
    private RawImage _videoOutput;
    private Texture2D _videoTexture;

    //remote connection id of the user we are currently talking to (P2P call)
    private ConnectionId _remoteUserID = ConnectionId.INVALID;
    /// <summary>
    /// Delay before a dropped call is re-listened; SetCallConfiguration overwrites it.
    /// </summary>
    private float _rejoinTime = 2.0f;

    public Action CallConnected;
    public Action CallDisconnected;

    public Action<IFrame, FramePixelFormat> LocalTextureFrameUpdate;
    public Action<IFrame, FramePixelFormat> RemoteTextureFrameUpdate;

    protected ICall _call;
    protected IMediaNetwork _mediaNetwork;
    protected MediaConfig _mediaConfig;

    public bool _forceSecureSignaling;

    private const int MAX_CODE_LENGTH = 256;

    private MediaConfig _mediaConfigInUse;

    private string _callAddress;

    private bool _callActive;
    private bool _autoRejoin;
    private bool _localFrameEvents;

    // Tracks connections
    private List<ConnectionId> _connectionIds = new List<ConnectionId>();
    public Action UserConnected;
    public Action ConnectionFailed;
    public Action UserDisconnected;

    public Action ServerReady;
    public Action ServerFailed;
    public Action ServerClosed;

    /// <summary>
    /// Defaults for the media network; ConfigureNetwork and SetCallConfiguration overwrite parts of
    /// this same instance later.
    /// </summary>
    public MediaConfig CreateMediaConfig()
    {
        MediaConfig settings = new MediaConfig();
        settings.Audio = true;
        settings.Video = true;
        settings.VideoDeviceName = null; // the default video device will be used;

        // UpdateTexture only builds RGBA32 textures when this stays ABGR; any other format takes
        // the YUY2 branch.
        settings.Format = FramePixelFormat.ABGR; // ABGR required for Unity Texture2D construction.

        settings.MinWidth = 160;
        settings.MinHeight = 120;
        settings.MaxWidth = 1920;
        settings.MaxHeight = 1080;
        settings.IdealWidth = 160;
        settings.IdealHeight = 120;
        settings.IdealFrameRate = 30;

        return settings;
    }

    /// <summary>
    /// Must run after Awake, since it mutates _mediaConfig. Each call creates a new network and
    /// starts another NetworkHandler coroutine, so call Disconnect first when reconnecting.
    /// </summary>
    public void ConfigureNetwork(bool host, string networkAddress)
    {
        Append("Setting up ...");
        //set the configuration values to use for the network
        NetworkConfig netConfig = CreateNetworkConfig();
        UnityCallFactory.Instance.RequestLogLevel(UnityCallFactory.LogLevel.Info);

        _mediaNetwork = UnityCallFactory.Instance.CreateMediaNetwork(netConfig);
        if (_mediaNetwork == null)
        {
            Append("Failed to create the network");
            return;
        }

        //Start the signaling server
        if (host)
        {
            // The host only sends video; audio is forced off whatever SetCallConfiguration asked
            // for.
            _mediaConfig.Audio = false;
            _mediaConfig.Video = true;
            _mediaNetwork.Configure(_mediaConfig);
            _mediaNetwork.StartServer(networkAddress);
        }
        else
        {
            // A client sends nothing and only receives the host's feed.
            _mediaConfig.Audio = false;
            _mediaConfig.Video = false;
            _mediaNetwork.Configure(_mediaConfig);
            _mediaNetwork.Connect(networkAddress);
        }

        //start a coroutine to handle the events created by the network
        StartCoroutine(NetworkHandler());
    }

    /// <summary>
    /// StopServer, Shutdown and Dispose run in this order; nulling the field is what ends the
    /// NetworkHandler loop on its next pass.
    /// </summary>
    public void Disconnect()
    {
        if (_mediaNetwork != null)
        {
            _mediaNetwork.StopServer();
            _mediaNetwork.Shutdown();
            _mediaNetwork.Dispose();
            _mediaNetwork = null;
        }
        _connectionIds.Clear();
    }

    /// <summary>
    /// Max size is pinned to the ideal size, so the device cannot deliver more than the requested
    /// resolution; with 0x0 the limit becomes 0x0 too.
    /// </summary>
    public void SetCallConfiguration(bool audio, bool video, string deviceName, int idealWidth, int idealHeight, int idealFPS, bool showLocalVideo, bool autoRejoin, float autoRejoinTime)
    {
        _mediaConfig.Audio = audio;
        _mediaConfig.Video = video;
        _mediaConfig.VideoDeviceName = deviceName;
        _mediaConfig.IdealWidth = idealWidth;
        _mediaConfig.IdealHeight = idealHeight;
        _mediaConfig.IdealFrameRate = idealFPS;
        _mediaConfig.MaxWidth = idealWidth;
        _mediaConfig.MaxHeight = idealHeight;
        _localFrameEvents = showLocalVideo;
        _autoRejoin = autoRejoin;
        _rejoinTime = autoRejoinTime;
    }

    /// <summary>
    /// A null or empty iceServer makes CreateNetworkConfig fall back to a public STUN server;
    /// iceServer2 is stored but never read here.
    /// </summary>
    public void SetServerDetails(string signalingUrl, string secureSignalingUrl, bool forceSecureSignaling, string iceServer = null, string iceServer2 = null)
    {
        _signalingUrl = signalingUrl;
        _secureSignalingUrl = secureSignalingUrl;
        _forceSecureSignaling = forceSecureSignaling;
        _iceServer = iceServer;
        _iceServer2 = iceServer2;
    }

    /// <summary>
    /// Throws for addresses over 256 characters; a null address throws NullReferenceException on
    /// Length.
    /// </summary>
    public void JoinCall(string address)
    {
        if (address.Length > MAX_CODE_LENGTH)
        {
            throw new ArgumentException("Address can't be longer than " + MAX_CODE_LENGTH);
        }

        _callAddress = address;
        InternalJoin();
    }

    /// <summary>
    /// Auto-rejoin is cleared first so the reset does not schedule a new listen.
    /// </summary>
    public void LeaveCall()
    {
        if (_callActive)
        {
            _autoRejoin = false;
            InternalResetCall();
        }
    }

    public void MuteMicrophone(bool microphoneMuteState)
    {
        if (_mediaNetwork != null)
        {
            _mediaNetwork.SetMute(microphoneMuteState);
        }
    }

    private NetworkConfig CreateNetworkConfig()
    {
        NetworkConfig netConfig = new NetworkConfig();

        // Only one ICE server is ever added, the first one or the fallback.
        if (!String.IsNullOrEmpty(_iceServer))
        {
            netConfig.IceServers.Add(new IceServer(_iceServer, "", ""));
        }
        else
        {
            netConfig.IceServers.Add(new IceServer("stun:stun.l.google.com:19302", "", ""));
        }

        // -- Signaling Server Details -- //
        //WebGL can only make secure connections and therefore only use wss.
        if (Application.platform == RuntimePlatform.WebGLPlayer || _forceSecureSignaling)
        {
            netConfig.SignalingUrl = _secureSignalingUrl;
        }
        else
        {
            //Desktop, MacOS and Android can connect to secure and insecure signaling servers but not all android phones support it.
            //On Android we therefore uses ws by default
            netConfig.SignalingUrl = _signalingUrl;
        }
        // Throws rather than letting the library fail later with an empty URL.
        if (String.IsNullOrEmpty(netConfig.SignalingUrl))
        {
            throw new InvalidOperationException("set signaling url is null or empty");
        }
        
        return netConfig;
    }

    private void Call_CallEvent(object sender, CallEventArgs e)
    {
        switch (e.Type)
        {
            case CallEventType.WaitForIncomingCall:
                WaitForIncomingCallEventArgs wfice = e as WaitForIncomingCallEventArgs;

                //success. Now other users can call this user using the given address
                Append("Waiting for incoming call address: " + wfice.Address);
                break;

            case CallEventType.CallAccepted:
                //A call was accepted by the other side. Now we wait for ConnectionAvailable
                CallAcceptedEventArgs acceptedArgs = e as CallAcceptedEventArgs;

                CallConnected?.Invoke();
                Append("Connection established");

                _remoteUserID = acceptedArgs.ConnectionId;
                UnityEngine.Debug.Log("New connection with id: " + _remoteUserID + 
                    " audio:" + _call.HasAudioTrack(_remoteUserID) + 
                    " video:" + _call.HasVideoTrack(_remoteUserID));
                break;


            case CallEventType.CallEnded:
                CallDisconnected?.Invoke();
                Append("Call ended");
                InternalResetCall();
                break;

            // If listening on the address fails, the address is already taken, so this side calls
            // it instead of serving it.
            case CallEventType.ListeningFailed:
                _call.Call(_callAddress);
                break;

            case CallEventType.ConnectionFailed:
                ErrorEventArgs err = e as ErrorEventArgs;
                Append("Connection failed error: " + err.Info.ErrorMessage);
                InternalResetCall();
                break;

            case CallEventType.ConfigurationComplete:
                //Success. Nothing to do
                break;

            case CallEventType.ConfigurationFailed:
                ErrorEventArgs cfgerr = e as ErrorEventArgs;
                Append("Configuration failed error: " + cfgerr.Info.ErrorMessage);
                InternalResetCall();
                break;

            case CallEventType.FrameUpdate:
                if (e is FrameUpdateEventArgs)
                {
                    UpdateFrame((FrameUpdateEventArgs)e);
                }
                break;

            //Only used by peer 2 peer calls
            case CallEventType.Message:
                //a message is received. This can be useful when not using media and
                //instead using this lib for peer 2 peer messages only
                MessageEventArgs mea = e as MessageEventArgs;
                Append(mea.Content);
                break;

            default:
                break;
        }

    }

    private void UpdateFrame(FrameUpdateEventArgs frameUpdateEventArgs)
    {
        if (frameUpdateEventArgs.IsRemote)
        {
            RemoteTextureFrameUpdate?.Invoke(frameUpdateEventArgs.Frame, frameUpdateEventArgs.Format);
        }
        else
        {
            LocalTextureFrameUpdate?.Invoke(frameUpdateEventArgs.Frame, frameUpdateEventArgs.Format);
        }
    }

    /// <summary>
    /// Tears down the call and, when auto-rejoin is on, listens again after _rejoinTime seconds.
    /// </summary>
    private void InternalResetCall()
    {
        //clean up the call as we currently don't support multiple calls.
        CleanupCall();

        if (_autoRejoin)
        {
            StartCoroutine(CoroutineRejoin());
        }
    }

    /// <summary>
    /// Listen is never called on an active call; _callActive is set before Listen so a second join
    /// during setup is rejected. Each join sets up a new call, as a reset disposes the last one.
    /// </summary>
    private void InternalJoin()
    {
        if (_callActive)
        {
            Debug.LogError("Join call failed. Call is already/still active");
            return;
        }

        Debug.Log("Try listing on address: " + _callAddress);
        //Use a listening call as the server doesn't support a call id.
        //This setup allows only 1 to N calls 
        _call = UnityCallFactory.Instance.Create(CreateNetworkConfig());
        _call.CallEvent += Call_CallEvent;
        _call.Configure(_mediaConfigInUse);
        _callActive = true;
        _call.Listen(_callAddress);
    }

    private void CleanupCall()
    {
        if (_call != null)
        {
            // Flags are reset before Dispose so a rejoin scheduled later sees a clean state.
            _callActive = false;
            _remoteUserID = ConnectionId.INVALID;

            Debug.Log("Destroying call!");

            // Unsubscribe from call events
            _call.CallEvent -= Call_CallEvent;
            //Dispose call when done
            _call.Dispose();
            _call = null;

            //triggering GC to remove instances that linger around
            //do not trigger GC in a normal, running mobile game: This will cause frame drops or hiccups.
            //However, this lib might consume a lot of memory and Android will occasionally kill apps that consume
            //more than 200mb of memory. When having a call screen that barely changes triggering GC can save memory.
            //In addition disconnected phones are a different story as this destroys the video anyway.
            Debug.Log("Triggering garbage collection");
            // WaitForPendingFinalizers blocks the main thread until the native objects' finalizers
            // have run.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            Debug.Log("Call destroyed");
        }
    }

    private IEnumerator CoroutineRejoin()
    {
        yield return new WaitForSecondsRealtime(_rejoinTime);
        InternalJoin();
    }

    private void OnCallFactoryReady()
    {
        //Enabling logging
        //Use UnityCallFactory.LogLevel.Trace to log more information
        UnityCallFactory.Instance.RequestLogLevel(UnityCallFactory.LogLevel.Info);
    }

    private void OnCallFactoryFailed(string error)
    {
        //call initialization might fail if webrtc isn't supported 
        //(webrtc requires microphone access in some web browsers)
    }

    private void Append(string txt)
    {
    }

    /// <summary>
    /// Every frame, polls each tracked connection for a frame; all frames go to the same output
    /// texture, so with several peers the last one polled wins.
    /// </summary>
    protected virtual void HandleMediaEvents()
    {
        bool allReceived = true;
        if (_mediaNetwork != null && allReceived)
        {
            foreach (var id in _connectionIds)
            {
                if (_mediaNetwork != null && _mediaNetwork.TryGetFrame(id) is IFrame texture)
                {
                    UpdateTexture(texture);
                }
            }
        }
    }

    protected virtual void HandleNetworkEvent(NetworkEvent evt)
    {
        switch (evt.Type)
        {
            //a new connection was created (via a call or a listen call)
            case NetEventType.NewConnection:
                //just store the connection info
                _connectionIds.Add(evt.ConnectionId);
                Debug.Log("New connection id " + evt.ConnectionId);
                UserConnected?.Invoke();

                break;
            case NetEventType.ConnectionFailed:
                Debug.Log("Outgoing connection failed");
                ConnectionFailed?.Invoke();
                break;
            //a connection was closed.
            case NetEventType.Disconnected:
                // The guard keeps an unknown or repeated disconnect from firing UserDisconnected,
                // which would push the manager's counter too low.
                if (_connectionIds.Contains(evt.ConnectionId))
                {
                    _connectionIds.Remove(evt.ConnectionId);
                    Debug.Log("Connection disconnected");
                    UserDisconnected?.Invoke();
                }
                break;
            //a server was created and is ready for connections. Start the call
            case NetEventType.ServerInitialized:

                Debug.Log("Server ready for incoming connections. Address: " + evt.Info);
                ServerReady?.Invoke();
                break;
            case NetEventType.ServerInitFailed:
                Debug.Log("Server init failed");
                ServerFailed?.Invoke();
                break;
            //a server was shut down. This happens only after the user requests it via Shutdown() or if it failed
            case NetEventType.ServerClosed:
                Debug.Log("Server stopped");
                ServerClosed?.Invoke();
                break;
            default:
                break;
        }
    }

    private void UpdateTexture(IFrame frame)
    {
        if (_videoOutput != null && frame != null)
        {
            UpdateTexture(ref _videoTexture, frame);
            _videoOutput.texture = _videoTexture;
        }
    }

    /// <summary>
    /// Reuses tex while the size matches; otherwise destroys it and builds a new one. Returns true
    /// only when a new texture was made. The buffer must match the texture format and size exactly,
    /// or LoadRawTextureData throws.
    /// </summary>
    protected bool UpdateTexture(ref Texture2D tex, IFrame frame)
    {
        bool ret = false;
        if (tex != null)
        {
            if (tex.width != frame.Width || tex.height != frame.Height)
            {
                Destroy(tex);
                tex = null;
            }
        }
        if (tex == null)
        {
            //because the video resolution is changing with the first few frames and after rotation
            //we just update it at this point. Can be improved in the future by using the exact resolution
            ret = true;
            Debug.Log("Creating new texture with resolution " + frame.Width + "x" + frame.Height + " Format:" + _mediaConfig.Format);
            if (_mediaConfig.Format == FramePixelFormat.ABGR)
            {
                tex = new Texture2D(frame.Width, frame.Height, TextureFormat.RGBA32, false);
            }
            else
            {
                tex = new Texture2D(frame.Width, frame.Height, TextureFormat.YUY2, false);
            }
            tex.wrapMode = TextureWrapMode.Clamp;
        }
        tex.LoadRawTextureData(frame.Buffer);
        tex.Apply();

        return ret;
    }

    void Awake()
    {
        _mediaConfig = CreateMediaConfig();
        // Both fields point to the same object, so later changes to _mediaConfig show in
        // _mediaConfigInUse as well.
        _mediaConfigInUse = _mediaConfig;
    }

    // Start is called before the first frame update
    void Start()
    {
        UnityCallFactory.EnsureInit(OnCallFactoryReady, OnCallFactoryFailed);
    }

    // Update is called once per frame
    void Update()
    {
    }

    /// <summary>
    /// Runs once per frame until _mediaNetwork is null. Update has to run before Dequeue, and Flush
    /// sends what the handlers queued.
    /// </summary>
    private IEnumerator NetworkHandler()
    {
        while (_mediaNetwork != null)
        {
            //making sure the network is processing messages and events
            _mediaNetwork.Update();

            //handling network events is optional
            NetworkEvent evt;
            // Rechecked each time because an event handler may call Disconnect and null the
            // network.
            while (_mediaNetwork != null && _mediaNetwork.Dequeue(out evt))
            {
                HandleNetworkEvent(evt);
            }

            //any media updates are in here now
            HandleMediaEvents();

            //the network might be 0 now so we check it again. Same thing can happen when the app is closed
            if (_mediaNetwork != null)
            {
                //Flushing messages at the end is optional as well but if you delay it make sure to call it at some point
                _mediaNetwork.Flush();
            }

            //wait until the next frame
            yield return new WaitForEndOfFrame();
        }
    }
}
