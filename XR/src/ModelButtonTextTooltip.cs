using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Represents a Tooltip which displays a count tooltip in the corner of a button in the interaction menu.
/// </summary>
public class ModelButtonTextTooltip : ModelButtonIconTooltip
{
    [SerializeField]
    TextMeshProUGUI _baseText = null;

    [SerializeField]
    TextMeshProUGUI _expandedText = null;

    private string _baseString = "";
    private string _expandedString = "";

    private RectTransform _thisRect = null;

    protected override void UpdateAppearance()
    {
        base.UpdateAppearance();

        if(_thisRect == null)
        {
            _thisRect = GetComponent<RectTransform>();
        }

        // Force the layout to rebuild so the rect reflects the current text size immediately
        LayoutRebuilder.ForceRebuildLayoutImmediate(_thisRect);
        _thisRect.ForceUpdateRectTransforms();
    }

    /// <summary>
    /// Sets the count shown on the tooltip, capped at the limit with a "+" suffix when exceeded
    /// </summary>
    public void SetCountText(int count, string text, int limit = 99)
    {
        // Example with limit 99: 150 shows "99+", and with text "item" the expanded string is "99+
        // items"; a count of 1 gives "1 item".
        int numberToUse = count > limit ? limit : count;

        _baseString = $"{numberToUse}{(count == numberToUse ? "" : "+")}";
        _expandedString = $"{_baseString} {text}{(numberToUse == 1 ? "" : "s")}";

        _baseText.text = _baseString;
        _expandedText.text = _expandedString;

        UpdateAppearance();
    }
}
