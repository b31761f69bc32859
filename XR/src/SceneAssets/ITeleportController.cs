/*
 * Receives the scene objects that serve as teleport areas and teleport points.
 */
using UnityEngine;

namespace SceneAssets
{
    public interface ITeleportController
    {
        void SetTeleportAreas(GameObject[] areas);
        void SetTeleportPoints(GameObject[] points);
    }
}
