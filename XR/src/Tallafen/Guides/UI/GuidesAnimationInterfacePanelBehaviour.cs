using UnityEngine;
using XR.Animation;

namespace Tallafen.Guides.UI
{
    public class GuidesAnimationInterfacePanelBehaviour : AnimationInterfacePanelBehaviour
    {
        private bool _isShowing;
        
        /// <summary>
        /// Shows or hides the panel, and if VR and shown, will spawn it in a fixed position specific to guides.
        /// </summary>
        /// <param name="isShowing"></param>
        public void SetPanelIsShowing(bool isShowing)
        {
            gameObject.SetActive(isShowing); 
            // This stores the component's enabled flag, not isShowing.
            _isShowing = enabled;

            if(PlatformHandler.IsVR && isShowing)
            {
                // Only a panel that is being shown in VR is moved, so hiding it keeps its last
                // position.
                gameObject.transform.position = GuidesUI.Instance.PanelSpawnPosition;
            }
        }
    }
}
