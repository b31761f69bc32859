using UnityEngine;

namespace XR.QuadTree
{
    /// <summary>
    /// Logic class to keep the Quad Tree Holder aligned to the world rotation
    /// </summary>
    public class QuadTreeStabilizer : MonoBehaviour
    {
        void Update()
        {
            // The holder is reset to world rotation every frame, so the grid stays axis-aligned
            // while its parent rotates.
            this.transform.rotation = Quaternion.identity;
        }
    }
}
