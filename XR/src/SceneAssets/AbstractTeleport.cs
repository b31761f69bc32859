/*
 * Base component for scene objects that are given an ITeleportController to configure.
 */
using UnityEngine;

namespace SceneAssets
{
    public abstract class AbstractTeleport: MonoBehaviour
    {
        public abstract void SetTeleportController(ITeleportController controller);
    }
}
