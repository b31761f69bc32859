/*
 * Variant of the camera panel that turns off the title bar's auto-position button each time the
 * panel is shown or hidden. It also takes over positioning mode handling to switch layout
 * participation and sibling order.
 */
using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class CameraSystemPanelRE : CameraSystemPanel
    {
        public override void SetPanelIsShowing(bool enabled)
        {
            base.SetPanelIsShowing(enabled);
            _panelTitleBar.SetAutoPositionButtonActive(false);
        }
        
        protected override void SetPanelPositionMode(Solrelia.Panels.PanelPositioningMode positioningMode)
        {
            _panelPositioningMode = positioningMode;

            // A free-positioned panel is left out of its parent's layout group, so the group does
            // not move it.
            _layoutElement.ignoreLayout = positioningMode == Solrelia.Panels.PanelPositioningMode.FreePositioned;

            // Flip the position back around
            if (positioningMode == Solrelia.Panels.PanelPositioningMode.TopRightAutoLayout)
            {
                transform.SetAsLastSibling();
            }
        }
    }
}
