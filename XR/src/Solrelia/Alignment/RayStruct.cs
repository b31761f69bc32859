/*
 * Holds a ray as a start position and a direction vector.
 */
using UnityEngine;

namespace Solrelia.Alignment
{
    public struct RayStruct
    {
        public Vector3 Position;
        public Vector3 Direction;
    }
}
