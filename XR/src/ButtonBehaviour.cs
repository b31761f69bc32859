using UnityEngine.EventSystems;
using XR.General;

/// <summary>
/// Component to specifically handle button click signalling and provision of audio feedback.
/// </summary>
/// <remarks>
/// Could certainly be changed to add other behaviour in the future, particularly if we
/// need to be more granular in system responses for users with hearing issues.
/// </remarks>
public class ButtonBehaviour : BaseButtonBehaviour
{
    /// <summary>
    /// Both overrides only pass through to the base, so click and hover feedback are handled in
    /// BaseButtonBehaviour.
    /// </summary>
    public override void OnPointerClick(PointerEventData eventData) { base.OnPointerClick(eventData); }
    public override void OnPointerEnter(PointerEventData eventData) { base.OnPointerEnter(eventData); }
}
