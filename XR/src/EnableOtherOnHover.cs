/*
 * Activates the listed objects and enables the listed components while the pointer is over this UI
 * element, and turns them off otherwise; the invert flag swaps the two states. Awake applies the
 * not-hovered state, and so does OnDestroy, so in normal mode they start and end off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class EnableOtherOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private List<GameObject> gameObjectsToSetActiveOnHover;
    [SerializeField] private List<Behaviour> componentsToEnableOnHover;
    [SerializeField] private bool _invertedBehaviour = false;

    private bool _isHoveredOver = false;
    /// <summary>
    /// When true, hover events still update the hover flag but leave the managed objects as they
    /// are.
    /// </summary>
    public bool MuteHoverOverResponse { get; set; }
    
    private void Awake()
    {
        SetManagedObjectsStates(_isHoveredOver);
    }

    private void OnDestroy()
    {
        SetManagedObjectsStates(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHoveredOver = true;
        if (MuteHoverOverResponse)
            return;

        SetManagedObjectsStates(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHoveredOver = false;
        if (MuteHoverOverResponse)
            return;

        SetManagedObjectsStates(false);
    }

    public void SetManagedObjectsStates(bool active)
    {
        bool stateWithInvert = _invertedBehaviour ? !active : active;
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
