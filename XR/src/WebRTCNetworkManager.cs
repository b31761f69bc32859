/*
 * Runs a WebRTC session as host or client through WebRTCNetworkHandler, with the host streaming a
 * camera feed from WebRTCVideoFeedManager. ConnectToNetwork is a coroutine: it wires the handler's
 * actions to this class, sets call options, resolves the server host name to IPv4 addresses on a
 * background thread, then points signaling and STUN at the first address and configures the
 * network. Handler events keep a connected-user count that starts and stops recording on the host,
 * and server events move WebRTCServerState and report it through ServerStateChanged.
 */
using Unity.Profiling;
using System;
using UnityEngine;
using XR.External;
using System.Collections;
using System.Net;
using System.Threading;

public class WebRTCNetworkManager : MonoBehaviour
{
    public enum ServerState
    {
        None = 0,
        Failed = 1,
        Establishing = 2,
        Established = 3,
    }

    public Action<int> ConnectedUsersCountChanged;
    public Action<ServerState> ServerStateChanged;
    public ServerState WebRTCServerState { get; private set; }

    [SerializeField]
    private WebRTCVideoFeedManager _webRTCVideoFeedManager;
    [SerializeField]
    private int _idealFPS = 30;
    [SerializeField]
    private WebRTCNetworkHandler _webRTCNetworkHandler;

    private bool _host;

    // Callbacks
    private bool _callbacksEstablished;
    private int _connectedUserCount;

    // Server address lookup
    private bool _retrievingAddress;
    private IPAddress[] _serverAddresses;

    public IEnumerator ConnectToNetwork(bool host, string address, int width = 0, int height = 0)
    {
        // _host still holds the previous call's role here, so the early exit applies only when the
        // last connection was as host and its server is Establishing or Established.
        if (_host)
        {
            if (WebRTCServerState == ServerState.Established || WebRTCServerState == ServerState.Establishing)
            {
                yield break;
            }
        }
        
        // Guarded by _callbacksEstablished, so repeated connects assign the handler's actions only
        // once.
        EstablishCallbacks();

        _host = host;
        _connectedUserCount = 0;

        // Configure traffic
        bool audio = false;
        bool video = false;
        string deviceName = string.Empty;
        int idealWidth = width;
        int idealHeight = height;
        int idealFps = _idealFPS;
        bool showLocalVideo = false;
        bool autoRejoin = true;
        float autoRejoinTime = 2.0f;

        // The host must create the capture before reading its size, because GetCameraWidth and
        // GetCameraHeight return 0 until setup. A client keeps the passed width and height, with
        // audio and video both off.
        if (host)
        {
            _webRTCVideoFeedManager.CreateVideoFeedCapture(idealFps);
            audio = false;
            video = true;
            idealWidth = _webRTCVideoFeedManager.GetCameraWidth();
            idealHeight = _webRTCVideoFeedManager.GetCameraHeight();
            deviceName = _webRTCVideoFeedManager.GetDeviceName();
        }
        _webRTCNetworkHandler.SetCallConfiguration(audio, video, deviceName, idealWidth, idealHeight, idealFps, showLocalVideo, autoRejoin, autoRejoinTime);

        // Configure network - the DNS lookup runs on a separate thread and is awaited, as it can block for a while.
        _retrievingAddress = true;
        var dnsThread = new Thread(GetDNSAddress);
        dnsThread.Start();
        // Polls each frame until the lookup thread stores a result, or Disconnect clears
        // _retrievingAddress. A lookup that throws also clears _retrievingAddress.
        while (_serverAddresses == null && _retrievingAddress)
        {
            yield return null;
        }
        // Disconnect was called mid-lookup, or the lookup failed, so nothing gets configured.
        if (!_retrievingAddress)
        {
            yield break;
        }
        // The first IPv4 address gives signaling on port 12776 and STUN on port 3478. The result
        // is then cleared, so the next connect waits for a new lookup.
        if (_serverAddresses != null)
        {
            string signalUrl = "ws://" + _serverAddresses[0].ToString() + ":12776/callapp";
            string stunUrl = "stun:" + _serverAddresses[0].ToString() + ":3478";
            UnityEngine.Debug.LogError("Attempting WebRTC on: " + signalUrl);
            // The same insecure URL fills both signaling fields, secure signaling is off, and a
            // public STUN server is given as the second ICE entry.
            _webRTCNetworkHandler.SetServerDetails(signalUrl, signalUrl, false, stunUrl, "stun:stun.l.google.com:19302");
            _serverAddresses = null;
        }
        _webRTCNetworkHandler.ConfigureNetwork(host, address);
        // Only the host tracks server state. It stays Establishing until the handler reports
        // ServerReady or ServerFailed.
        if (_host)
        {
            WebRTCServerState = ServerState.Establishing;
        }
    }

    public void Disconnect()
    {
        // Clearing this flag is what stops a waiting ConnectToNetwork. The lookup thread itself is
        // not stopped.
        if (_retrievingAddress)
        {
            _retrievingAddress = false;
        }
        _webRTCNetworkHandler.Disconnect();
        RemoveCallbacks();
        _webRTCVideoFeedManager.EndRecording();
        WebRTCServerState = ServerState.None;
    }

    /// <summary>
    /// Both size getters return 0 when no feed manager is assigned or its capture is not set up.
    /// </summary>
    public int GetVideoFeedWidth()
    {
        if (_webRTCVideoFeedManager != null)
        {
            return _webRTCVideoFeedManager.GetCameraWidth();
        }
        return 0;
    }

    public int GetVideoFeedHeight()
    {
        if (_webRTCVideoFeedManager != null)
        {
            return _webRTCVideoFeedManager.GetCameraHeight();
        }
        return 0;
    }

    #region Callbacks

    private void EstablishCallbacks()
    {
        if (!_callbacksEstablished)
        {
            // These are plain assignments rather than +=, so they replace any actions that other
            // code set on the handler.
            _webRTCNetworkHandler.UserConnected = UserConnected;
            _webRTCNetworkHandler.ConnectionFailed = ConnectionFailed;
            _webRTCNetworkHandler.UserDisconnected = UserDisconnected;
            _webRTCNetworkHandler.ServerReady = ServerReady;
            _webRTCNetworkHandler.ServerFailed = ServerFailed;
            _webRTCNetworkHandler.ServerClosed = ServerClosed;

            _callbacksEstablished = true;
        }
    }

    /// <summary>
    /// Nulls the handler's actions so that events after a disconnect no longer reach this manager.
    /// </summary>
    private void RemoveCallbacks()
    {
        if (_callbacksEstablished)
        {
            _webRTCNetworkHandler.UserConnected = null;
            _webRTCNetworkHandler.ConnectionFailed = null;
            _webRTCNetworkHandler.UserDisconnected = null;
            _webRTCNetworkHandler.ServerReady = null;
            _webRTCNetworkHandler.ServerFailed = null;
            _webRTCNetworkHandler.ServerClosed = null;

            _callbacksEstablished = false;
        }
    }

    private void UserConnected()
    {
        _connectedUserCount++;
        // Recording starts only on the host's first connection, when the count goes from 0 to 1. A
        // second user, taking the count from 1 to 2, leaves the running capture alone.
        if (_connectedUserCount == 1 && _host)
        {
            _webRTCVideoFeedManager.BeginRecording();
        }
        ConnectedUsersCountChanged?.Invoke(_connectedUserCount);
    }

    private void ConnectionFailed()
    {
        // -1 tells listeners that a connection failed rather than giving a user count. The stored
        // count is unchanged.
        ConnectedUsersCountChanged?.Invoke(-1);
    }

    private void UserDisconnected()
    {
        _connectedUserCount--;
        // Clamped at 0 so that an extra disconnect, for example one after ServerClosed has reset
        // the count, cannot make it negative.
        if (_connectedUserCount < 0)
        {
            _connectedUserCount = 0;
        }
        if (_connectedUserCount == 0 && _host)
        {
            _webRTCVideoFeedManager.EndRecording();
        }
        ConnectedUsersCountChanged?.Invoke(_connectedUserCount);
    }

    private void ServerReady()
    {
        WebRTCServerState = ServerState.Established;
        ServerStateChanged?.Invoke(WebRTCServerState);
    }

    private void ServerFailed()
    {
        WebRTCServerState = ServerState.Failed;
        ServerStateChanged?.Invoke(WebRTCServerState);
    }

    private void ServerClosed()
    {
        WebRTCServerState = ServerState.None;
        ServerStateChanged?.Invoke(WebRTCServerState);
        _connectedUserCount = 0;
    }

    #endregion Callbacks

    private void GetDNSAddress()
    {
        try
        {
            // Runs on the lookup thread and keeps only IPv4 addresses. Storing the array is what
            // releases the waiting coroutine.
            _serverAddresses = Array.FindAll(Dns.GetHostEntry(WebClientManager.Instance.HostName).AddressList, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("DNS lookup failed: " + e.Message);
            // Without this the coroutine would keep polling, because _serverAddresses stays null.
            _retrievingAddress = false;
        }
    }

#region Unity functions
    private void OnDestroy()
    {
        // Disconnect stops recording but keeps the virtual video device. Only destruction removes
        // it.
        Disconnect();
        _webRTCVideoFeedManager.DestroyVideoFeedCapture();
    }
#endregion Unity functions
}
