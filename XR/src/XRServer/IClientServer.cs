using System;

using Unity.Netcode;

namespace XRServer
{
    /// <summary>
    /// The calling application's server behaviour
    /// </summary>
    public interface IClientServer
    {
        /// <summary>
        /// Whether the client is running in debug/verbose mode
        /// </summary>
        bool IsVerbose { get; }

        /// <summary>
        /// Add an instance of an object, owned by the specified behaviour, that will be started/spawned/instantiated on the server and synced across clients
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="owner">The network behaviour owner</param>
        /// <returns>The instance of the created network object</returns>
        T CreateBehaviour<T>(NetworkBehaviour owner);

        /// <summary>
        /// Get the network behaviour type of the requested action type
        /// </summary>
        /// <param name="actionType">The action type specification</param>
        /// <returns>The network behviour type</returns>
        Type GetNetworkBehaviour(NetworkedActionType actionType);
    }

}
