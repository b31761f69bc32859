// Stand-in for the Unity engine: the project's graphics settings that scripts set at run time. State only.
namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        /// <summary>Whether light intensities are in linear space.</summary>
        public static bool lightsUseLinearIntensity { get; set; }
    }
}
