/*
 * Base component for scene objects that report a Bounds through GetBounds.
 */
using UnityEngine;

namespace SceneAssets
{
    public abstract class AbstractBounds : MonoBehaviour
    {
        public abstract Bounds GetBounds();
    }
}
