using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// The player's anchor behaviour
    /// </summary>
    public interface IAnchorBehaviour
    {
        /// <summary>
        /// Sets the client's reference to the calling client's height
        /// </summary>
        /// <param name="height">Height</param>
        void SetClientSharedFloorLevel(float height);

        /// <summary>
        /// Sets the client's shared world origin
        /// </summary>
        /// <param name="position">World origin position</param>
        /// <param name="rotation">World origin rotation</param>
        void SetClientSharedWorldOrigin(Vector3 position, Vector3 rotation);
    }
}
