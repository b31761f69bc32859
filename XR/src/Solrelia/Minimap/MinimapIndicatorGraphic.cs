/*
 * Data asset, created from the editor's asset menu, holding the icon, colours, scale factor and
 * outline settings for one minimap indicator.
 */
using UnityEngine;

namespace Solrelia.Minimap
{
    [CreateAssetMenu(fileName = "MinimapIndicatorGraphicTemplate", menuName = "Solrelia/Minimap Indicator")]
    public class MinimapIndicatorGraphic : ScriptableObject
    {
        public Sprite Icon;
        public bool UseSecondaryForOutOfFrameIndicator;

        public Color Color = Color.white;
        public float ScaleFactor = 1.0f;

        public bool UseOutline = true;
        public Color OutlineColor = Color.black;

        public Color SecondaryColor = Color.clear;
    }
}
