using Unity.Netcode;
using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// Network identity of the objects that hold a networked behaviour, themselves or a parent.
    /// </summary>
    public static class NetworkExtensions
    {
        /// <summary>
        /// The id of the client that owns the object's networked behaviour (0 when it has none).
        /// </summary>
        public static ulong NetworkID(this GameObject gameObject)
        {
            var networkBehaviour = gameObject.GetComponentInParent<NetworkBehaviour>();
            return networkBehaviour != null ? networkBehaviour.OwnerClientId : 0;
        }

        /// <summary>
        /// Whether this client owns the object's networked behaviour, so may send its state.
        /// </summary>
        public static bool HasAuthority(this GameObject gameObject)
        {
            var networkBehaviour = gameObject.GetComponentInParent<NetworkBehaviour>();
            return networkBehaviour != null && networkBehaviour.IsOwner;
        }
    }

    /// <summary>
    /// Strings for RPCs: the network cannot carry a null string, so it goes as an empty one.
    /// </summary>
    public static class NGOStringExtensions
    {
        public static string[] ToNGOArray(this string[] strings)
        {
            if (strings == null)
                return null;
            var result = new string[strings.Length];
            for (int i = 0; i < strings.Length; i++)
                result[i] = strings[i] ?? string.Empty;
            return result;
        }
    }
}
