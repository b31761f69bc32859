/*
 * Identifies each graphics option that the settings UI can show.
 */
namespace Solrelia.GraphicsSettings
{
    public enum GraphicsSettingsInterfaceOptionTypeEnum
    {
        Unknown,
        Preset,
        AntiAliasing,
        SmallMeshScreenPercentage,
        UseShadows,
        ShadowDistance,
        UseSoftShadows,
        SoftShadowsQuality,

        /// <summary>
        /// Explicit values start new bands, so earlier members stay 0 to 7 and later ones become
        /// 100, 101 and 200.
        /// </summary>
        UseVsync = 100,
        MaxFrameRate = 101,
        

        EyeTextureResolutionScale = 200
    }
}
