/*
 * Static shortcut that hides the tooltip through the desktop tooltip manager's singleton.
 */
using UnityEngine;

namespace Tallafen.Guides
{
    public static class TooltipHandler
    {
        public static void HideTooltip()
        {
            TooltipManagerDesktop.Instance.HideTooltip();
        }
    }
}
