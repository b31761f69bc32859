using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a Toggle in three states: 0 or below is off, 1 is intermediate and anything above 1 is on.
/// Each state sets isOn without raising the toggle's change event and swaps the sprite. The bool
/// overload maps true to 2 and false to 0.
/// </summary>
[RequireComponent( typeof(Toggle))]
public class ThreeStateToggleHandler : MonoBehaviour
{
    [SerializeField]
    private Toggle _toggle = default;
    [SerializeField]
    private Image _toggleOnImage = default;
    [SerializeField]
    private Sprite _toggleIntermediateStateSprite = default;
    [SerializeField]
    private Sprite _toggleOnSprite = default;
    [SerializeField]
    private Sprite _toggleOffSprite = default;

    public Toggle Toggle => _toggle;

    public int ToggleState 
    { 
        get; private set;
    }

    public void SetToggleVisuals(int state)
    {
        ToggleState = state;
        if (state > 0)
        {
            // SetIsOnWithoutNotify leaves onValueChanged listeners silent, so changing the visuals
            // does not trigger the toggle's actions.
            _toggle.SetIsOnWithoutNotify(true);
            _toggleOnImage.sprite = state == 1 ? _toggleIntermediateStateSprite : _toggleOnSprite;
        }
        else
        {
            // The off sprite is optional; when none is set, the image keeps whatever sprite it had
            // before.
            if (_toggleOffSprite != null)
            {
                _toggleOnImage.sprite = _toggleOffSprite;
            }
            _toggle.SetIsOnWithoutNotify(false);
        }
    }

    public void SetToggleVisuals(bool isOn)
    {
        SetToggleVisuals(isOn ? 2 : 0);        
    } 
}
