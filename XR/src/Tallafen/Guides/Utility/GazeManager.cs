/*
 * Instance and Origin each log an error and return null or Vector3.zero; TetherSphere reads Origin
 * only on VR.
 */
using UnityEngine;

namespace Tallafen.Guides.Utility
{
    public class GazeManager
    {
        public static GazeManager Instance { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return null; } }

        public Vector3 Origin { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return Vector3.zero; } }
    }
}
