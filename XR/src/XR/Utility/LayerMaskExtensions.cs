/*
 * Tests whether a layer index is set in a LayerMask.
 */
using UnityEngine;

namespace XR.Utility
{
    public static class LayerMaskExtensions
    {
        public static bool ContainsLayer(this LayerMask layerMask, int layerIndex)
        {
            // True when setting the bit changes nothing; for layer 3, masks with bit value 8 set
            // return true.
            return (layerMask.value == (layerMask.value | (1 << layerIndex)));
        }
    }
}
