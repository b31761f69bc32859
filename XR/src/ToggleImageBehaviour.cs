/*
 * Shows one of two graphics to match the Toggle on the same object, fading between them over half
 * a second when its value changes and switching instantly on wake and enable.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToggleImageBehaviour : MonoBehaviour
{
    [SerializeField]
    private Graphic offImage;
    [SerializeField]
    private Graphic onImage;

    private Toggle _toggle;

    private void ToggleChanged(bool isOn)
    {
        onImage.CrossFadeAlpha(isOn ? 1.0f : 0.0f, 0.5f, true);
        offImage.CrossFadeAlpha(isOn ? 0.0f : 1.0f, 0.5f, true);
    }

    private void Awake()
    {
        _toggle = GetComponent<Toggle>();
        _toggle.onValueChanged.AddListener(ToggleChanged);
        // A zero duration switches at once, so the first frame already shows the image for the
        // current state without a fade.
        onImage.CrossFadeAlpha(_toggle.isOn ? 1.0f : 0.0f, 0.0f, true);
        offImage.CrossFadeAlpha(_toggle.isOn ? 0.0f : 1.0f, 0.0f, true);
    }

    private void OnDestroy()
    {
        if (_toggle != null)
        {
            _toggle.onValueChanged.RemoveListener(ToggleChanged);
        }
    }

    private void OnEnable()
    {
        onImage.CrossFadeAlpha(_toggle.isOn ? 1.0f : 0.0f, 0.0f, true);
        offImage.CrossFadeAlpha(_toggle.isOn ? 0.0f : 1.0f, 0.0f, true);
    }
}
