/*
 * Immutable per-node record of mesh bounds, renderer bounds, x-axis scale, a centre offset and a
 * leaf flag, set once through the constructor.
 */
using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>Data structure holding all bounds required for navigation</summary>
    public struct BoundsData
    {
        public readonly Bounds meshBounds;
        public readonly Bounds rendererBounds;
        public readonly float scale;
        /// <summary>
        /// Renderer-bounds centre minus the node's local position, divided by scale.
        /// </summary>
        public readonly Vector3 centre;
        public readonly bool isLeaf;

        public BoundsData(Bounds meshBounds, Bounds rendererBounds, float scale, Vector3 centre,
                          bool isLeaf)
        {
            this.meshBounds = meshBounds;
            this.rendererBounds = rendererBounds;
            this.scale = scale;
            this.centre = centre;
            this.isLeaf = isLeaf;
        }
    }
}
