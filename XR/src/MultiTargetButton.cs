/*
 * A Button that applies its colour tint to extra graphics as well as to its own target graphic.
 * DoStateTransition takes the tint for the current state from the button's colour block. It then
 * cross-fades each non-null graphic to that tint, with no fade time when the transition is
 * instant.
 */
using UnityEngine;
using UnityEngine.UI;

public class MultiTargetButton : Button
{
    [SerializeField] private Graphic[] extraGraphics;

    protected override void Start()
    {
        base.Start();
    }

    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        Color tintColor;
        switch (state)
        {
            case SelectionState.Normal:
                tintColor = colors.normalColor;
                break;
            case SelectionState.Highlighted:
                tintColor = colors.highlightedColor;
                break;
            case SelectionState.Pressed:
                tintColor = colors.pressedColor;
                break;
            case SelectionState.Selected:
                tintColor = colors.selectedColor;
                break;
            case SelectionState.Disabled:
                tintColor = colors.disabledColor;
                break;
            default:
                tintColor = Color.white;
                break;
        }

        if (targetGraphic != null)
        {
            // The two true arguments ignore time scale and include alpha, so the tint's alpha
            // fades as well.
            targetGraphic.CrossFadeColor(tintColor, instant ? 0f : this.colors.fadeDuration, true, true);
        }

        foreach (var extraGraphic in extraGraphics)
        {
            if (extraGraphic != null)
            {
                extraGraphic.CrossFadeColor(tintColor, instant ? 0f : this.colors.fadeDuration, true, true);
            }
        }
    }
}
