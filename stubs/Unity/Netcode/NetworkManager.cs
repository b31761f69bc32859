// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode): one process is host, server and client at once. Starting connects the
// local client (id 0) to itself, spawns the scene's network objects and the player prefab; an RPC is a plain method that runs where it is called.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
        public List<NetworkObject> OwnedObjects
        {
            get
            {
                var owned = new List<NetworkObject>();
                NetworkManager nm = NetworkManager.Singleton;
                if (nm != null) foreach (NetworkObject o in nm.SpawnManager.SpawnedObjectsList) if (o.OwnerClientId == ClientId) owned.Add(o);
                return owned;
            }
        }
    }

    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool ConnectionApproval;
        public byte[] ConnectionData = new byte[0];
        public uint TickRate = 30;
        public int ClientConnectionBufferTimeout = 10;
        public bool EnableSceneManagement = true;
    }

    public class NetworkSpawnManager
    {
        internal readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();
        internal ulong nextId = 1;

        public Dictionary<ulong, NetworkObject> SpawnedObjects => spawned;
        public HashSet<NetworkObject> SpawnedObjectsList => new HashSet<NetworkObject>(spawned.Values);

        public NetworkObject GetPlayerNetworkObject(ulong clientId)
        {
            foreach (NetworkObject o in spawned.Values) if (o.IsPlayerObject && o.OwnerClientId == clientId) return o;
            return null;
        }

        public NetworkObject GetLocalPlayerObject() => GetPlayerNetworkObject(NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0);
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        readonly Dictionary<ulong, NetworkClient> _clients = new Dictionary<ulong, NetworkClient>();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;
        public event Action OnTransportFailure;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        /// <summary>
        /// Always 0 here, so even after StartClient the local client has the server's id; in the
        /// library, a client that is not the host gets the id the server assigns it.
        /// </summary>
        public ulong LocalClientId => 0;
        public NetworkClient LocalClient => _clients.TryGetValue(LocalClientId, out NetworkClient c) ? c : null;
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>
        /// A double of unscaled engine time in this stub; the library's ServerTime is a NetworkTime
        /// value kept by its tick system.
        /// </summary>
        public double ServerTime => Time.unscaledTimeAsDouble;

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => new List<NetworkClient>(_clients.Values);
        public IReadOnlyList<ulong> ConnectedClientsIds => new List<ulong>(_clients.Keys);

        protected virtual void Awake()
        {
            if (Singleton == null) Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        protected virtual void OnDestroy()
        {
            if (IsListening) Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public void SetSingleton() => Singleton = this;

        public bool StartHost() => Start(true, true);
        public bool StartServer() => Start(true, false);

        /// <summary>The server is this same process, so the client is connected at once.</summary>
        public bool StartClient() => Start(false, true);

        bool Start(bool server, bool client)
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start " + (server && client ? "host" : server ? "server" : "client") + " while an instance is already running");
                return false;
            }
            if (Singleton == null) Singleton = this;
            if (CustomMessagingManager == null) CustomMessagingManager = new CustomMessagingManager(this);
            IsServer = server;
            IsClient = client;
            IsListening = true;
            ShutdownInProgress = false;

            // Scene-placed network objects are spawned when the session starts.
            foreach (NetworkObject o in FindObjectsOfType<NetworkObject>())
                if (!o.IsSpawned) o.SpawnInternal(ServerClientId, false);

            if (server) OnServerStarted?.Invoke();
            if (client)
            {
                OnClientStarted?.Invoke();
                Connect(LocalClientId);
            }
            return true;
        }

        void Connect(ulong clientId)
        {
            var networkClient = new NetworkClient { ClientId = clientId };
            _clients[clientId] = networkClient;
            IsConnectedClient = true;
            if (NetworkConfig.PlayerPrefab != null)
            {
                GameObject player = Instantiate(NetworkConfig.PlayerPrefab);
                NetworkObject no = player.GetComponent<NetworkObject>();
                if (no != null)
                {
                    no.SpawnInternal(clientId, true);
                    networkClient.PlayerObject = no;
                }
            }
            OnClientConnectedCallback?.Invoke(clientId);
        }

        public void DisconnectClient(ulong clientId)
        {
            if (!IsServer) throw new NotServerException("Only server can disconnect remote clients. Please use `Shutdown()` instead.");
            if (!_clients.Remove(clientId)) return;
            // Only the client's player object is despawned and DontDestroyWithOwner is never read;
            // in the library, the client's other owned objects are destroyed too unless that flag
            // is set.
            foreach (NetworkObject o in new List<NetworkObject>(SpawnManager.spawned.Values))
                if (o.IsPlayerObject && o.OwnerClientId == clientId) o.Despawn(true);
            if (clientId == LocalClientId) IsConnectedClient = false;
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        /// <summary>Ends the session now: everything spawned is despawned and the stop events are raised.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // discardMessageQueue is ignored and all teardown runs inside this call, so
            // ShutdownInProgress is true only while it runs; the library only begins shutdown here
            // and finishes it on a later network update.
            if (!IsListening) return;
            ShutdownInProgress = true;
            bool wasHost = IsHost, wasServer = IsServer, wasClient = IsClient;
            foreach (NetworkObject o in new List<NetworkObject>(SpawnManager.spawned.Values))
                o.DespawnInternal(o.IsSceneObject != true);
            _clients.Clear();
            IsConnectedClient = false;
            IsListening = false;
            IsServer = false;
            IsClient = false;
            ShutdownInProgress = false;
            if (wasClient) OnClientStopped?.Invoke(wasHost);
            if (wasServer) OnServerStopped?.Invoke(wasHost);
        }

        internal void RaiseTransportFailure() => OnTransportFailure?.Invoke();
    }

    public class NotServerException : Exception
    {
        public NotServerException(string message) : base(message) { }
    }

    public class SpawnStateException : Exception
    {
        public SpawnStateException(string message) : base(message) { }
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong ServerClientId { get; }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public override ulong ServerClientId => NetworkManager.ServerClientId;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }
    }
}
