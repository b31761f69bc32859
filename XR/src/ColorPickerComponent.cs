// Stands in for the HSV colour picker asset's component (ColorPicker), written from its callers.
// It lives in this assembly, not under stubs/, because its events are the project's
// ColorChangedEvent and HSVChangedEvent (ColorPicker.cs). It does the real work: it keeps the
// colour as RGB and HSV in step and raises the events; its sliders are not drawn.
using UnityEngine;

public class ColorPicker : MonoBehaviour
{
    private float _red = 1f;
    private float _green = 0f;
    private float _blue = 0f;
    private float _alpha = 1f;
    private float _hue = 0f;
    private float _saturation = 1f;
    private float _brightness = 1f;

    public ColorChangedEvent onValueChanged = new ColorChangedEvent();
    public HSVChangedEvent onHSVChanged = new HSVChangedEvent();

    /// <summary>
    /// Whether the colour changed since it was last assigned as the starting colour
    /// (AssignColor with onValueChangedEvent true).
    /// </summary>
    public bool ColorChanged { get; private set; }

    /// <summary>Setting a different colour raises the events and counts as a change.</summary>
    public Color CurrentColor
    {
        get => new Color(_red, _green, _blue, _alpha);
        set
        {
            if (CurrentColor == value)
            {
                return;
            }
            SetRGBA(value);
            ColorChanged = true;
            SendChangedEvent();
        }
    }

    /// <summary>Hue, 0 to 1; setting it moves the colour around the wheel as the hue slider does.</summary>
    public float H
    {
        get => _hue;
        set => SetHSV(value, _saturation, _brightness);
    }

    /// <summary>Saturation, 0 to 1 (the box slider's horizontal axis).</summary>
    public float S
    {
        get => _saturation;
        set => SetHSV(_hue, value, _brightness);
    }

    /// <summary>Value (brightness), 0 to 1 (the box slider's vertical axis).</summary>
    public float V
    {
        get => _brightness;
        set => SetHSV(_hue, _saturation, value);
    }

    /// <summary>
    /// Sets the colour. With onValueChangedEvent true it becomes the starting colour (ColorChanged
    /// is cleared) and the listeners are told; with false it is set quietly and counts as a change.
    /// </summary>
    public void AssignColor(Color color, bool onValueChangedEvent)
    {
        SetRGBA(color);
        ColorChanged = !onValueChangedEvent;
        if (onValueChangedEvent)
        {
            SendChangedEvent();
        }
    }

    /// <summary>Brings the saturation/value box in step with the current colour.</summary>
    public void UpdateBoxSlider()
    {
        RGBToHSV(_red, _green, _blue, out float hue, out _saturation, out _brightness);
        // A grey has no hue of its own: the box keeps the last one.
        if (_saturation > 0f && _brightness > 0f)
        {
            _hue = hue;
        }
    }

    public void CloseColorPicker()
    {
        gameObject.SetActive(false);
    }

    private void SetRGBA(Color color)
    {
        _red = Mathf.Clamp01(color.r);
        _green = Mathf.Clamp01(color.g);
        _blue = Mathf.Clamp01(color.b);
        _alpha = Mathf.Clamp01(color.a);
        UpdateBoxSlider();
    }

    private void SetHSV(float hue, float saturation, float brightness)
    {
        _hue = Mathf.Clamp01(hue);
        _saturation = Mathf.Clamp01(saturation);
        _brightness = Mathf.Clamp01(brightness);
        HSVToRGB(_hue, _saturation, _brightness, out _red, out _green, out _blue);
        ColorChanged = true;
        SendChangedEvent();
    }

    private void SendChangedEvent()
    {
        onValueChanged.Invoke(CurrentColor);
        onHSVChanged.Invoke(_hue, _saturation, _brightness);
    }

    /// <summary>Hue, saturation and value, each 0 to 1, of an RGB colour.</summary>
    private static void RGBToHSV(float r, float g, float b, out float h, out float s, out float v)
    {
        float max = Mathf.Max(r, Mathf.Max(g, b));
        float min = Mathf.Min(r, Mathf.Min(g, b));
        float delta = max - min;

        v = max;
        s = max > 0f ? delta / max : 0f;
        if (delta <= 0f)
        {
            h = 0f;
            return;
        }

        if (max == r)
        {
            h = (g - b) / delta;
        }
        else if (max == g)
        {
            h = 2f + (b - r) / delta;
        }
        else
        {
            h = 4f + (r - g) / delta;
        }
        h /= 6f;
        if (h < 0f)
        {
            h += 1f;
        }
    }

    /// <summary>The RGB colour of a hue, saturation and value, each 0 to 1.</summary>
    private static void HSVToRGB(float h, float s, float v, out float r, out float g, out float b)
    {
        float sector = (h >= 1f ? 0f : h) * 6f;
        int i = (int)sector;
        float f = sector - i;
        float p = v * (1f - s);
        float q = v * (1f - s * f);
        float t = v * (1f - s * (1f - f));
        switch (i)
        {
            case 0: r = v; g = t; b = p; break;
            case 1: r = q; g = v; b = p; break;
            case 2: r = p; g = v; b = t; break;
            case 3: r = p; g = q; b = v; break;
            case 4: r = t; g = p; b = v; break;
            default: r = v; g = p; b = q; break;
        }
    }
}
