/*
 * Declares UnityEvent types for colour and HSV changes, plus a test component that copies every
 * picked colour onto a renderer's material and keeps the last one in its Color field.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class ColorChangedEvent : UnityEvent<Color>
{
}

public class HSVChangedEvent : UnityEvent<float, float, float>
{
}

public class ColorPickerTester : MonoBehaviour
{
    public Color Color = Color.red;
    public Renderer renderer;
    public ColorPicker picker;

    private void Start()
    {
        // Apply each picked colour to the renderer and remember it
        picker.onValueChanged.AddListener(color =>
                                          {
                                              renderer.material.color = color;
                                              Color = color;
                                          });
        // The renderer takes the picker's current colour before the picker is set to the stored
        // Color.
        renderer.material.color = picker.CurrentColor;
        picker.CurrentColor = Color;
    }

    private void Update()
    {
    }
}
