/*
 * Sets a pointer's position, rotation vector and length in one call.
 */
using UnityEngine;

namespace XRServer
{
    public interface IPointerBehaviour
    {
        void SetTransform(Vector3 position, Vector3 rotation, float length);
    }
}
