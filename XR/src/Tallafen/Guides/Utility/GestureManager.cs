/*
 * Instance, MenuHand and PointerTouchPadValue log an error and return null or zero. Nothing in the
 * class raises CustomCUIPointerTriggerStateChanged.
 */
using System;
using UnityEngine;

namespace Tallafen.Guides.Utility
{
    public class GestureManager
    {
        public static GestureManager Instance { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return null; } }
        public event Action<bool> CustomCUIPointerTriggerStateChanged;
        public Transform MenuHand { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return null; } }

        public Vector2 PointerTouchPadValue { get { Debug.LogError("VR scripts being called - this shouldn't happen."); return Vector2.zero; } }

        /// <summary>
        /// Does nothing, and unlike the other members it logs nothing.
        /// </summary>
        public void SetNavigationEnabled(bool enabled) { }
    }
}
