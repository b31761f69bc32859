using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Toggle that switches its target Image between an on sprite and an off sprite to match isOn.
/// </summary>
public class SpriteSwapToggle : Toggle
{
    [SerializeField]
    private Sprite toggleOnSprite;
    [SerializeField]
    private Sprite toggleOffSprite;

    void DoSpriteSwap(bool isOn)
    {
        ((Image)targetGraphic).sprite = isOn ? toggleOnSprite : toggleOffSprite;
    }

    /// <summary>
    /// SetIsOnWithoutNotify does not fire onValueChanged, so the sprite is set here directly.
    /// targetGraphic must be an Image, or the cast throws.
    /// </summary>
    public void SetToggleVisuals(bool isOn)
    {
        ((Image)targetGraphic).sprite = isOn ? toggleOnSprite : toggleOffSprite;
        SetIsOnWithoutNotify(isOn);
    }

    protected override void Awake()
    {
        base.Awake();
        // Each change to the value through the normal path updates the sprite.
        onValueChanged.AddListener((value) => DoSpriteSwap(value));
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }
}
