using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.General;

/// <summary>
/// Component to handle voice feedback and haptics for generalised gameobjects that inherit
/// from UI.Selectable.
/// </summary>
/// <remarks>
/// NB: Unable to discriminate pointer events between VR controllers unless we add a modified
/// EventSystem that works with XR. Currently uses Gaze as an intermediary.
/// </remarks>
[RequireComponent(typeof(Selectable))]
public class InputFeedbackBehaviour : BaseInputFeedbackBehaviour
{
    /// <summary>
    /// These overrides only pass through to the base, so pointer and gaze selection feedback are
    /// handled in BaseInputFeedbackBehaviour.
    /// </summary>
    public override void OnPointerEnter(PointerEventData eventData) { base.OnPointerEnter(eventData); }
    public override void OnPointerClick(PointerEventData eventData) { base.OnPointerClick(eventData); }
    /// <summary>
    /// The ray handler defaults to null, so a call without a gaze ray still reaches the base
    /// selection.
    /// </summary>
    public override void OnSelect(IGazeRay rayHandler = null) { base.OnSelect(rayHandler); }
}
