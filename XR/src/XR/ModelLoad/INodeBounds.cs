using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>Bounds of every built node, looked up by its game object</summary>
    public interface INodeBounds
    {
        bool HasBounds(GameObject node);

        bool TryGetBounds(GameObject node, out BoundsData bounds);
    }
}
