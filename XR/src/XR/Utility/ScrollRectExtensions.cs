/*
 * Scrolls a ScrollRect's content so that a given child lines up with the viewport.
 */
using UnityEngine;
using UnityEngine.UI;

namespace XR.Utility
{
    public static class ScrollRectExtensions
    {
        public static void BringChildIntoView(this ScrollRect instance, RectTransform child)
        {
            // Forces layout first so the child's local position is current.
            Canvas.ForceUpdateCanvases();

            Vector2 viewportLocalPosition = instance.viewport.localPosition;
            Vector2 childLocalPosition = child.localPosition;

            // x is reset to 0. With the viewport at y 0 and the child at y -300, the content moves
            // to y 300.
            instance.content.localPosition = new Vector2(
              0,
              0 - (viewportLocalPosition.y + childLocalPosition.y)
            );
        }
    }
}
