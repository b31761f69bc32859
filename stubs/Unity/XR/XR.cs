// Stand-in for the Unity engine's UnityEngine.XR and XR Management: no headset is present, so XR is off.
namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool enabled => false;
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}

namespace UnityEngine.XR.Management
{
    /// <summary>The XR plug-in settings; no loader is configured on the desktop.</summary>
    public class XRGeneralSettings : ScriptableObject
    {
        public static XRGeneralSettings Instance => null;
    }
}
