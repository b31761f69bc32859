using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Pointer handlers take enter, exit and click events for the tooltip; they do nothing for now.
/// </summary>
public class MenuTipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    [SerializeField, TextArea] private string description;
    [SerializeField] private string title;

    private Selectable _selectable;

    public void OnPointerClick(PointerEventData eventData)
    {

    }

    public void OnPointerEnter(PointerEventData eventData)
    {

    }

    /// <summary>
    /// Executed by the EventSystem when a hover-over event has stopped
    /// on the GameObject this script is attached to.
    /// </summary>
    /// <param name="eventData">Data belonging to the event.</param>
    public void OnPointerExit(PointerEventData eventData)
    {

    }

    private void Awake()
    {
        // Needs a Selectable on the same object; without one the field stays null.
        _selectable = GetComponent<Selectable>();
    }
}
