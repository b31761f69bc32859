using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

/// <summary>
/// Lets a slider handle report the start and end of a drag through Inspector events.
/// </summary>
public class SliderHandleDragBehaviour : MonoBehaviour, IBeginDragHandler, IEndDragHandler
{
    [SerializeField] private UnityEvent BeginDragCallback;
    [SerializeField] private UnityEvent EndDragCallback;

    /// <summary>Called when the slider's handle begins to be dragged. Invokes 'BeginDragCallback'.</summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (BeginDragCallback != null)
            BeginDragCallback.Invoke();
    }

    /// <summary>Called when the slider's handle ends being dragged. Invokes 'EndDragCallback'.</summary>
    public void OnEndDrag(PointerEventData eventData)
    {
        if (EndDragCallback != null)
            EndDragCallback.Invoke();
    }
}
