/*
 * Keeps the listed objects and components on while this element is either hovered or being
 * dragged, so a drag that leaves the element does not switch them off. Each pointer or drag event
 * sets one flag and then recomputes the whole state from both flags. The invert flag swaps on and
 * off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class EnableOtherOnHoverOrDrag : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler,
    IEndDragHandler
{
    [SerializeField] private List<GameObject> gameObjectsToSetActiveOnHover;
    [SerializeField] private List<Behaviour> componentsToEnableOnHover;
    [SerializeField] private bool _invertedBehaviour = false;

    private bool _isHoveredOver = false;
    private bool _isDragging = false;

    private void Awake()
    {
        UpdateManagedObjectsStates();
    }

    /// <summary>
    /// Clearing both flags makes the final state the idle one: off normally, on when inverted.
    /// </summary>
    private void OnDestroy()
    {
        _isHoveredOver = false;
        _isDragging = false;
        UpdateManagedObjectsStates();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHoveredOver = true;
        UpdateManagedObjectsStates();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHoveredOver = false;
        UpdateManagedObjectsStates();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        _isDragging = true;
        UpdateManagedObjectsStates();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        _isDragging = false;
        UpdateManagedObjectsStates();
    }

    /// <summary>
    /// Dragging or hovering gives true, and neither gives false; the invert flag then flips the
    /// result. For example, dragging with invert set turns everything off.
    /// </summary>
    public void UpdateManagedObjectsStates()
    {
        bool stateWithInvert = false;

        if (_isDragging)
        {
            stateWithInvert = true;
        }
        else if (_isHoveredOver)
        {
            stateWithInvert = true;
        }

        if (_invertedBehaviour)
        {
            stateWithInvert = !stateWithInvert;
        }

        foreach (GameObject go in gameObjectsToSetActiveOnHover)
        {
            go.SetActive(stateWithInvert);
        }

        foreach (Behaviour behaviour in componentsToEnableOnHover)
        {
            behaviour.enabled = stateWithInvert;
        }
    }
}
