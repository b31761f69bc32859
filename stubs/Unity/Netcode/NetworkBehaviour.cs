// Stand-in for Unity's Netcode for GameObjects: network objects and behaviours. Spawning gives an id and owner and raises OnNetworkSpawn on the
// object's behaviours; with one process as host, server and client, a behaviour is server and client alike.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsPlayerObject { get; private set; }
        public bool? IsSceneObject { get; private set; }
        public bool DontDestroyWithOwner { get; set; }
        public bool DestroyWithScene { get; set; }

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && NetworkManager.IsListening && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public bool IsLocalPlayer => IsPlayerObject && IsOwner;

        public void Spawn(bool destroyWithScene = false) => SpawnChecked(NetworkManager.ServerClientId, false, destroyWithScene);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnChecked(clientId, false, destroyWithScene);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnChecked(clientId, true, destroyWithScene);

        void SpawnChecked(ulong owner, bool player, bool destroyWithScene)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!nm.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            DestroyWithScene = destroyWithScene;
            IsSceneObject = false;
            SpawnInternal(owner, player);
        }

        internal void SpawnInternal(ulong owner, bool player)
        {
            NetworkManager nm = NetworkManager;
            if (IsSceneObject == null) IsSceneObject = !player;
            NetworkObjectId = nm.SpawnManager.nextId++;
            OwnerClientId = owner;
            IsPlayerObject = player;
            IsSpawned = true;
            nm.SpawnManager.spawned[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in Behaviours()) b.InternalOnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only server can despawn objects");
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            DespawnInternal(destroy);
        }

        internal void DespawnInternal(bool destroy)
        {
            if (!IsSpawned) return;
            foreach (NetworkBehaviour b in Behaviours()) b.InternalOnNetworkDespawn();
            IsSpawned = false;
            NetworkManager?.SpawnManager.spawned.Remove(NetworkObjectId);
            if (destroy && this != null) Destroy(gameObject);
        }

        /// <summary>
        /// No server check is made here, so any caller can move ownership; in a client-server
        /// session of Netcode for GameObjects, only the server may do this and a client gets a
        /// NotServerException.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            if (OwnerClientId == newOwnerClientId) return;
            ulong local = NetworkManager.LocalClientId;
            bool wasOwner = OwnerClientId == local;
            OwnerClientId = newOwnerClientId;
            foreach (NetworkBehaviour b in Behaviours())
            {
                if (wasOwner) b.OnLostOwnership();
                if (newOwnerClientId == local) b.OnGainedOwnership();
            }
        }

        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);

        // The behaviours of this object and of its children that have no network object of their own.
        List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.GetComponentInParent<NetworkObject>(true) == this) list.Add(b);
            return list;
        }

        void OnDestroy()
        {
            if (IsSpawned) DespawnInternal(false);
        }
    }

    public class NotListeningException : Exception
    {
        public NotListeningException(string message) : base(message) { }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject _networkObject;

        public NetworkObject NetworkObject => _networkObject != null ? _networkObject : (_networkObject = GetComponentInParent<NetworkObject>(true));
        public bool HasNetworkObject => NetworkObject != null;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public bool IsSpawned { get; private set; }
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsOwnedByServer => NetworkObject != null && NetworkObject.IsOwnedByServer;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
        public bool HasAuthority => IsServer;

        internal void InternalOnNetworkSpawn()
        {
            IsSpawned = true;
            OnNetworkSpawn();
        }

        internal void InternalOnNetworkDespawn()
        {
            OnNetworkDespawn();
            IsSpawned = false;
        }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        /// <summary>
        /// The body is empty in this stub; the library's NetworkBehaviour.OnDestroy does cleanup of
        /// its own, so overrides there are expected to call base.OnDestroy.
        /// </summary>
        public virtual void OnDestroy() { }
    }
}
