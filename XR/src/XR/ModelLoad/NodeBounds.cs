using System.Collections.Generic;
using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>Bounds collected by AssemblyBuilder for each node and mesh object</summary>
    internal class NodeBounds : INodeBounds
    {
        private readonly Dictionary<GameObject, BoundsData> _bounds = new Dictionary<GameObject, BoundsData>();

        /// <summary>Set the bounds of a node; a node added again keeps the latest bounds</summary>
        public void Add(GameObject node, BoundsData bounds)
        {
            _bounds[node] = bounds;
        }

        public bool HasBounds(GameObject node)
        {
            return _bounds.ContainsKey(node);
        }

        public bool TryGetBounds(GameObject node, out BoundsData bounds)
        {
            return _bounds.TryGetValue(node, out bounds);
        }

        /// <summary>Nodes with bounds, in the order they were added</summary>
        public IEnumerable<KeyValuePair<GameObject, BoundsData>> All => _bounds;
    }
}
