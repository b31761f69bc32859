/*
 * Instance returns null, and FadeToColorOverTime only logs an error without performing a fade.
 */
using UnityEngine;

namespace Tallafen.Guides.Utility
{
    public class IRFade
    {
        public static IRFade Instance { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return null; } }

        public void FadeToColorOverTime(Color color, float number)
        {
            Debug.LogError("VR scripts being called - this shouldn't happen.");
        }
    }
}
