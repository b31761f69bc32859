using UnityEngine;
using UnityEngine.EventSystems;

#pragma warning disable 618,108
namespace UnityStandardAssets.CrossPlatformInput
{
    [ExecuteInEditMode]
    public class MobileControlRig : MonoBehaviour
    {
        /// <summary>
        /// Because of ExecuteInEditMode, this also runs in the editor and deactivates every child.
        /// </summary>
        void OnEnable()
        {
            CheckEnableControlRig();
        }

        void Start()
        {
            // this just adds an event system if there isn't one in the scene when the control rig is added,
            // because it's handy and removes one more thing they have to do to get the system working.
            if (FindObjectOfType<EventSystem>() == null)
            {
                var esys = new GameObject("EventSystem");
                esys.AddComponent<EventSystem>();
                // The input module lets the new event system receive keyboard and mouse input.
                esys.AddComponent<StandaloneInputModule>();
            }
        }

        void CheckEnableControlRig()
        {
            // The argument is always false, so the touch overlays are always hidden.
            EnableControlRig(false);
        }

        void EnableControlRig(bool enabled)
        {
            foreach (Transform t in transform)
            {
                t.gameObject.SetActive(enabled);
            }
        }
    }
}
