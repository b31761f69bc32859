/*
 * Shows the interaction menu with a fade whenever this object is enabled while the menu is hidden
 * or fading out.
 */
using UnityEngine;

public class LayoutsPanelHandler : MonoBehaviour {

    private void OnEnable()
    {
        FadeState state = InteractionMenuManager.Instance.CurrentFadeState;
        if (state == FadeState.FullyHidden || state == FadeState.FadingOut)
        {
            InteractionMenuManager.Instance.SetMenuActive(true);
        }
    }
}
