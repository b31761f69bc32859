using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Used for a text element so that it requests the tooltip when under the mouse, and the tooltip is solely the text within the element.
/// </summary>
public class TextHoverTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// If true, this element's text will be used as the tooltip's title. If false, the text will be used as the tooltip text.
    /// </summary>
    [SerializeField] private bool _useLinkedTextAsTitle = true;

    /// <summary>
    /// This element will be used for the linked tooltip.
    /// </summary>
    [SerializeField] private TextMeshProUGUI _textToHover;

    /// <summary>
    /// If _useLinkedTextAsTitle = true, this is used as the tooltip text. Otherwise this will be used as the title.
    /// </summary>
    [SerializeField, TextArea] private string _tooltipOther = "";

    private TooltipManagerDesktop _tooltipManager = null;

    /// <summary>
    /// Requests the tooltip be made visible with the specified text of this text element.
    /// </summary>
    /// <param name="eventData">Pointer event data - only used to satisfy the implemented interface.</param>
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_tooltipManager == null)
        {
            _tooltipManager = TooltipManagerDesktop.Instance;
        }

        // Defaults to the linked text as description; the flag swaps the roles.
        string name = _tooltipOther;
        string description = _textToHover.text;

        if (_useLinkedTextAsTitle)
        {
            name = _textToHover.text;
            description = _tooltipOther;
        }

        // Uses the string overload, so CurrentTooltipBehaviour is null and this element's
        // OnDisable-style cleanup does not apply.
        _tooltipManager.SetNewTooltip(name, description);
    }

    /// <summary>
    /// Hides the tooltip.
    /// </summary>
    /// <param name="eventData">Pointer event data - only used to satisfy the implemented interface.</param>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (_tooltipManager == null)
        {
            _tooltipManager = TooltipManagerDesktop.Instance;
        }

        // Hides whatever tooltip is showing, even one set by another element.
        _tooltipManager.HideTooltip();
    }
}
