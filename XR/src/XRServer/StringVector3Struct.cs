using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// A named point sent in networked measurement actions: the mesh name and a position.
    /// </summary>
    public struct StringVector3Struct
    {
        public string StringValue;
        public Vector3 VectorValue;
    }
}
