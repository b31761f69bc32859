/*
 * Wraps a ColorPicker, exposing its changed flag, current colour and change event, and keeps a
 * server default and a user default colour, both starting cyan. The mode chosen in ShowColorPicker
 * decides which default the indicator shows and which one ResetToDefaultColor restores.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProductStructureColorPicker : MonoBehaviour
{
    [SerializeField]
    private ColorPicker _colorPicker;
    [SerializeField]
    private Image _defaultColorIndicator;

    private Color _serverDefaultColor = Color.cyan;
    private Color _userDefaultColor = Color.cyan;

    private bool _shownAsDefaultColorPicker = false;

    public bool ColorChanged
    {
        get { return _colorPicker.ColorChanged; }
    }
    public Color CurrentColor
    {
        get { return _colorPicker.CurrentColor; }
    }

    public ColorChangedEvent OnValueChanged
    {
        get { return _colorPicker.onValueChanged; }
    }

    /// <summary>
    /// Changes only the stored value; the indicator is not refreshed until ShowColorPicker runs
    /// again.
    /// </summary>
    public void SetDefaultColor(Color color, bool userDefaultColor)
    {
        if (userDefaultColor)
        {
            _userDefaultColor = color;
        }
        else
        {
            _serverDefaultColor = color;
        }
    }

    public void SetColorPicker(Color color, bool initialColor)
    {
        _colorPicker.AssignColor(color, initialColor);
        _colorPicker.UpdateBoxSlider();
    }

    public void ShowColorPicker(bool showAsDefaultColorPicker)
    {
        _shownAsDefaultColorPicker = showAsDefaultColorPicker;
        // In default mode the indicator shows the server colour while the picker is seeded with
        // the user colour.
        _defaultColorIndicator.color = _shownAsDefaultColorPicker ? _serverDefaultColor : _userDefaultColor;

        if (_shownAsDefaultColorPicker)
        {
            SetColorPicker(_userDefaultColor, true);
        }

        gameObject.SetActive(true);
    }

    public void CloseColorPicker()
    {
        _colorPicker.CloseColorPicker();
    }

    public void ResetToDefaultColor()
    {
        SetColorPicker(_shownAsDefaultColorPicker ? _serverDefaultColor : _userDefaultColor, false);

        // Only in default mode does a reset also notify ApplicationManager and refresh the
        // indicator.
        if (_shownAsDefaultColorPicker)
        {
            ApplicationManager.Instance.ClearDefaultHighlightColor(_serverDefaultColor);
            _defaultColorIndicator.color = _serverDefaultColor;
        }
    }
}
