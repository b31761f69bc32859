/*
 * A ScrollRect whose drag-begin, drag and drag-end overrides do nothing, so pointer drags never
 * scroll it; the rest of ScrollRect's behaviour is inherited.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace XR.General
{
    public class UndraggableScrollRect : ScrollRect
    {
        public override void OnBeginDrag(PointerEventData eventData)
        {
            //do nothing
            return;
        }

        public override void OnDrag(PointerEventData eventData)
        {
            //do nothing
            return;
        }

        public override void OnEndDrag(PointerEventData eventData)
        {
            //do nothing
            return;
        }
    }
}
