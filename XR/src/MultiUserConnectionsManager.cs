/*
 * Keeps a registry of connected ClientNetworkBehaviour objects, keyed by their game object's
 * NetworkID. Callers report each change through the public methods, which update the dictionary
 * and then raise the matching event.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using XRServer;

/// <summary>
/// Manages the list of client connections to the server.
/// </summary>
public class MultiUserConnectionsManager : MonoBehaviour
{
    /// <summary>
    /// Only the first instance to wake is kept.
    /// </summary>
    public static MultiUserConnectionsManager Instance;

    public System.Action SessionHostChanged;
    public System.Action<ClientNetworkBehaviour> UserConnected;
    public System.Action<ClientNetworkBehaviour> UserDisconnected;

    private Dictionary<ulong, ClientNetworkBehaviour> _connectedClientDict = new Dictionary<ulong, ClientNetworkBehaviour>();

    /// <summary>
    /// The uint ID widens to the ulong key; unknown IDs return null.
    /// </summary>
    public ClientNetworkBehaviour GetClient(uint clientID)
    {
        return _connectedClientDict.ContainsKey(clientID) ? _connectedClientDict[clientID] : null;
    }

    /// <summary>
    /// Returns the live dictionary itself, so callers see later changes, and any edits they make
    /// change the registry.
    /// </summary>
    public Dictionary<ulong, ClientNetworkBehaviour> GetCurrentConnections()
    {
        return _connectedClientDict;
    }

    public void ClientConnected(ClientNetworkBehaviour user)
    {
        // For a duplicate ID the first entry stays, but UserConnected still fires for the new
        // user.
        if (!_connectedClientDict.ContainsKey(user.gameObject.NetworkID()))
        {
            _connectedClientDict.Add(user.gameObject.NetworkID(), user);
        }

        if (UserConnected != null)
        {
            UserConnected(user);
        }
    }

    public void ClientDisconnected(ClientNetworkBehaviour user)
    {
        // An entry is removed whether or not the user has a RemoteUser. UserDisconnected is raised
        // either way.
        if (_connectedClientDict.ContainsKey(user.gameObject.NetworkID()))
        {
            _connectedClientDict.Remove(user.gameObject.NetworkID());
        }

        if (UserDisconnected != null)
        {
            UserDisconnected(user);
        }
    }

    public void HostChanged()
    {
        if (SessionHostChanged != null)
        {
            SessionHostChanged();
        }
    }

    private void Awake()
    {
        if(Instance == null)
        {
            Instance = this;
        }
    }
}
