/*
 * Swaps this panel in as the animation manager's interface panel on Start, remembering the
 * previous one, and hands that previous panel back when the object is destroyed.
 */
using UnityEngine;
using XR.Animation;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Guides animation panel that swaps the layouts animation panel to the guides implementation
    /// </summary>
    public class GuidesAnimationInterfacePanel : AnimationInterfacePanel
    {
        private IAnimationUI _layoutsPanel;
        
        private void Start()
        {
            // Must be read before the swap below, or the previous panel could not be restored.
            _layoutsPanel = BaseAnimationManager.Instance.InterfacePanel;
            
            ApplicationManager.Instance.SetAnimationAvailable(false);   

            BaseAnimationManager.Instance.SetAnimationInterfacePanel(this);

            SetPanelIsShowing(false);
        }

        protected override void DestroyPanel()
        {
            // Restores the remembered panel before the base teardown runs.
            BaseAnimationManager.Instance.SetAnimationInterfacePanel(_layoutsPanel);
            
            base.DestroyPanel();
        }

        private void OnDestroy()
        {
            DestroyPanel();
        }
        
    }
}
