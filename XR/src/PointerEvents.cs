using UnityEngine;

/// <summary>
/// Delegate used to enable events such as OnPointerIn and OnPointerOut for UI elements,
/// similarly to OnHoverEnter and OnHoverExit for XRInteractableObjects
/// </summary>
public struct PointerEventArgs
{
    /// <summary>
    /// Which controller raised the event.
    /// </summary>
    public uint controllerIndex;
    public uint flags;
    public float distance;
    public Transform target;
}

/// <summary>
/// Signature shared by the pointer enter and exit events.
/// </summary>
public delegate void PointerEventHandler(object sender, PointerEventArgs e);
