/*
 * Pairs a serializable colour palette with a menu button that applies the palette to its own
 * visuals when it initialises. When pressed, the button makes the palette the menu manager's
 * current palette. The field defaults cover palettes made without the constructor; the constructor
 * overwrites all five colours.
 */
namespace Solrelia.InteractionMenu { // open namespace

using UnityEngine;

[System.Serializable]
public class ColorPalette
{
    [SerializeField]
    public Color QuickSelectBackgroundColor = Color.grey;
    [SerializeField]
    public Color BackgroundColor = Color.grey;
    [SerializeField]
    public Color IconColor = Color.white;
    [SerializeField]
    public Color HighlightPositive = Color.cyan;
    [SerializeField]
    public Color HighlightNegative = Color.red;

    public ColorPalette(Color quickSelectBackground, Color background, Color icon, Color highlightPositive, Color highlightNegative)
    {
        QuickSelectBackgroundColor = quickSelectBackground;
        BackgroundColor = background;
        IconColor = icon;
        HighlightPositive = highlightPositive;
        HighlightNegative = highlightNegative;
    }
}

    public class PaletteSelectButton : InteractionMenuButton
    {
        [Header("Palette Select")]
        [SerializeField]
        private ColorPalette _palette;

        public override void Initialise()
        {
            if (!_hasInitialised)
            {
                base.Initialise();
                // The serialized palette is applied once, inside the initialisation guard.
                SetColors(_palette);
            }
        }

        protected override void Awake()
        {
            Initialise();
        }

        public override void OnInteractionMenuButtonPressed()
        {
            // The linked row is notified before this palette becomes the current one.
            base.OnInteractionMenuButtonPressed();
            InteractionMenuManager.Instance.SetCurrentColorPalette(_palette);
        }

    }
} // close namespace
