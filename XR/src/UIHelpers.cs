using UnityEngine;

public static class UIHelpers
{
    /// <summary>Gets a version of the provided colour that matches the base colour of the target except for alpha, which matches the current.</summary>
    public static Color GetColorWithUnchangedAlpha(Color currentColor, Color targetColor)
    {
        // Useful for changing the hue while leaving a fade in progress on alpha untouched.
        return new Color(targetColor.r, targetColor.g, targetColor.b, currentColor.a);
    }

    /// <summary>Gets a version of the provided colour with the given alpha.</summary>
    public static Color GetColorWithAlpha(Color color, float alpha)
    {
        return new Color(color.r, color.g, color.b, alpha);
    }
}
