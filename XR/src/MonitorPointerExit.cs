using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Manages adding a Event Trigger component to an individual compoenent.
/// </summary>
[RequireComponent(typeof(EventTrigger))]
public class MonitorPointerExit : MonoBehaviour
{
    /// <summary>
    /// Calls one stored action when the pointer leaves this object, set up through the required
    /// EventTrigger.
    /// </summary>
    public delegate void PointerExitAction();
    PointerExitAction _exitAction = null;

    /// <summary>
    /// Assigns an action to execute on the pointer exit event.
    /// </summary>
    /// <param name="pointerExitAction">The action to run when the pointer exits.</param>
    public void AssignPointerExitAction(PointerExitAction pointerExitAction)
    {
        _exitAction = pointerExitAction;
    }

    /// <summary>
    /// Event call attributed to the trigger's pointer exit entry.
    /// </summary>
    /// <param name="eventData">Pointer's event data.</param>
    public void OnPointerExit(PointerEventData eventData)
    {
        // Throws if the pointer leaves before an action has been assigned.
        _exitAction();
    }

    /// <summary>
    /// Executed on initialisation of the object's execution lifecycle.
    /// </summary>
    void Start()
    {
        EventTrigger trigger = GetComponent<EventTrigger>();
        
        // Set the type of event to trigger upon.
        EventTrigger.Entry entryTrigger = new EventTrigger.Entry();
        entryTrigger.eventID = EventTriggerType.PointerExit;
        entryTrigger.callback.AddListener((data) => OnPointerExit((PointerEventData)data));

        // The entry is added in Start, so exits before this object's first frame are not reported.
        trigger.triggers.Add(entryTrigger);
    }
}
