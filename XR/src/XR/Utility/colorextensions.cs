using System.Globalization;
using UnityEngine;

namespace XR.Utility
{
    public static class ColorExtensions
    {
        /// <summary>
        /// Converts the Unity Color into a string representing RGBA
        /// </summary>
        public static string ToRGBAString(this Color colour)
        {
            // en-US keeps "." as the decimal mark, so commas only separate channels, as in
            // "1,0.5,0,1".
            var culture = CultureInfo.CreateSpecificCulture("en-US");
            return string.Format(culture, "{0},{1},{2},{3}", colour.r, colour.g, colour.b, colour.a);
        }

        /// <summary>
        /// Returns a new Color with the alpha value adjusted.
        /// </summary>
        public static UnityEngine.Color ModifyAlpha(this UnityEngine.Color originalColor, float newAlpha)
        {
            return new UnityEngine.Color(originalColor.r, originalColor.g, originalColor.b, newAlpha);
        }

        /// <summary>
        /// Returns a new Color that's lighter than the color it is called with.
        /// </summary>
        public static Color Lighter(this Color colour)
        {
            // Alpha is multiplied too, and nothing is clamped: (0.4,0.4,0.4,1) becomes
            // (0.7,0.7,0.7,1.75).
            return colour * 1.75f;
        }
    }
}
