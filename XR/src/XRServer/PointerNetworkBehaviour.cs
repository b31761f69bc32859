using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// A networked laser pointer. Its owner sends the pointer's transform through the server to
    /// the application-side pointer (IPointerBehaviour) that the client server creates; the laser's
    /// look is a network variable set once, while still NotSet. The whole session runs in one
    /// process, so an RPC runs where it is called.
    /// </summary>
    public class PointerNetworkBehaviour : Unity.Netcode.NetworkBehaviour
    {
        public enum LaserVisualState
        {
            NotSet,
            NoLaser,
            PartialLaser,
            ShortenedLaser = PartialLaser,
            LaserWithCursor,
            FullLaser
        }

        public Unity.Netcode.NetworkVariable<LaserVisualState> CurrentLaserVisualState = new Unity.Netcode.NetworkVariable<LaserVisualState>(LaserVisualState.NotSet);

        public Unity.Netcode.NetworkVariable<bool> IsPrimaryPointer = new Unity.Netcode.NetworkVariable<bool>(true);

        private IPointerBehaviour _behaviour;

        public void SetClientTransformServerRpc(Vector3 position, Vector3 rotation, float length)
        {
            _behaviour?.SetTransform(position, rotation, length);
        }

        public override void OnNetworkSpawn()
        {
            _behaviour = ClientServerManager.Instance.CreateBehaviour<IPointerBehaviour>(this);
        }
    }
}
