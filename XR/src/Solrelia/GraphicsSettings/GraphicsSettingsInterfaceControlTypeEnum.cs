/*
 * Control kinds for a graphics setting: toggle, slider or selection, with Unknown first.
 */
namespace Solrelia.GraphicsSettings
{
    public enum GraphicsSettingsInterfaceControlTypeEnum
    {
        Unknown,
        Toggle,
        Slider,
        Selection
    }
}
