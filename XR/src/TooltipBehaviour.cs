using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Used for UI elements. When hovered over, it will request to show the tooltip containing the specified name and description.
/// </summary>
public class TooltipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] string _tooltipName = "";
    [SerializeField, TextArea] string _tooltipDescription = "";

    private TooltipManagerDesktop _tooltipManager = null;

    public string Name
    {
        get
        {
            return _tooltipName;
        }
        set
        {
            _tooltipName = value;
        }
    }

    public string Description
    {
        get
        {
            return _tooltipDescription;
        }
        set
        {
            _tooltipDescription = value;
        }
    }

    public void SetTooltip(string name, string description = "")
    {
        _tooltipName = name;
        _tooltipDescription = description;
    }

    /// <summary>
    /// Requests a tooltip of the specified name and description be made visible.
    /// </summary>
    /// <param name="eventData">Pointer event data - only used to satisfy the implemented interface.</param>
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_tooltipManager == null)
        {
            _tooltipManager = TooltipManagerDesktop.Instance;
        }

        // Registers this behaviour as current so OnDisable can tell whether the visible tooltip is
        // its own.
        _tooltipManager.SetNewTooltip(this);
    }

    /// <summary>
    /// Requests the tooltip be hidden.
    /// </summary>
    /// <param name="eventData">Pointer event data - only used to satisfy the implemented interface.</param>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (_tooltipManager == null)
        {
            _tooltipManager = TooltipManagerDesktop.Instance;
        }

        _tooltipManager.HideTooltip();
    }

    /// <summary>
    /// Hide the tooltip when this element is disabled.
    /// </summary>
    private void OnDisable()
    {
        if (_tooltipManager == null)
        {
            _tooltipManager = TooltipManagerDesktop.Instance;
        }

        // Only hides when this element owns the tooltip, so disabling it never clears another
        // element's tooltip.
        if (_tooltipManager != null && _tooltipManager.CurrentTooltipBehaviour == this)
        {
            _tooltipManager.HideTooltip();
        }
    }
}
