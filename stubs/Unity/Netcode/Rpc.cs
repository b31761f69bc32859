// Stand-in for Unity's Netcode for GameObjects: the RPC attributes and parameter structs. An RPC is a plain method that runs where it is called.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum RpcDelivery { Unreliable = 0, Reliable = 1 }

    public enum SendTo { Owner, NotOwner, Server, NotServer, Me, NotMe, Everyone, ClientsAndHost, Authority, NotAuthority, SpecifiedInParams }

    public abstract class RpcAttributeBase : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttributeBase
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttributeBase { }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : RpcAttributeBase
    {
        public bool RequireOwnership;
        public bool DeferLocal;
        public SendTo Target { get; }

        public RpcAttribute(SendTo target) { Target = target; }
    }

    /// <summary>The sender of an RPC run in this process is the local client (0).</summary>
    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcSendParams { }

    public struct ServerRpcParams
    {
        public ServerRpcSendParams Send;
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcReceiveParams { }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
        public ClientRpcReceiveParams Receive;
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcSendParams { }

    public struct RpcParams
    {
        public RpcSendParams Send;
        public RpcReceiveParams Receive;
    }
}
