/*
 * Each member logs an error and returns null, false or an empty RaycastHit. Because Instance is
 * null, any read made through it throws, so TetherSphere uses it only when PlatformHandler.IsVR is
 * true.
 */
using UnityEngine;

namespace Tallafen.Guides.Utility
{
    public class CustomCUIRaycaster
    {
        public static CustomCUIRaycaster Instance { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return null; } }

        public Transform RayOrigin { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return null; } }
        public bool IsHit { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return false; } }

        public RaycastHit HitInfo { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return new RaycastHit(); } }

    }
}
