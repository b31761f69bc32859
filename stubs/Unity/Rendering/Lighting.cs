// Stand-in for the Unity engine: lights, render and quality settings, particles and the Graphics/GL calls the project makes. State only.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Directional;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public LightShadows shadows { get; set; } = LightShadows.None;
        [field: SerializeField] public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        [field: SerializeField] public int cullingMask { get; set; } = -1;

        /// <summary>Nothing is baked: lights are realtime lights.</summary>
        [field: SerializeField] public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }

    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }

    public struct LightBakingOutput
    {
        public bool isBaked;
        public LightmapBakeType lightmapBakeType;
    }

    public sealed class ReflectionProbe : Behaviour
    {
        [field: SerializeField] public float intensity { get; set; } = 1f;

        /// <summary>Renders nothing; returns the render id the engine would give.</summary>
        public int RenderProbe() => ++s_renderId;
        /// <summary>
        /// The target texture is ignored here; Unity renders the probe into it.
        /// </summary>
        public int RenderProbe(RenderTexture targetTexture) => RenderProbe();

        static int s_renderId;
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    public static class Graphics
    {
        public static void CopyTexture(Texture src, Texture dst)
        {
            // Copies only between Texture2D objects of equal size and does nothing otherwise;
            // Unity copies other texture types too.
            if (src is Texture2D s && dst is Texture2D d && s.width == d.width && s.height == d.height) d.SetPixels32(s.GetPixels32());
        }
    }

    public static class GL
    {
        /// <summary>Clears the active render texture (nothing else is drawn to).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            // Depth and backgroundColor are ignored here; Unity fills the colour buffer with
            // backgroundColor.
            if (clearColor && RenderTexture.active != null) { RenderTexture.active.Release(); RenderTexture.active.Create(); }
        }
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A view on the system's main settings; setting through a copy sets the system, as in the engine.</summary>
        public struct MainModule
        {
            readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public MinMaxCurve startLifetime { get => _system._startLifetime; set => _system._startLifetime = value; }
            public float duration { get => _system._duration; set => _system._duration = value; }
            public bool loop { get => _system._loop; set => _system._loop = value; }
        }

        MinMaxCurve _startLifetime = 5f;
        float _duration = 5f;
        bool _loop = true;

        public MainModule main => new MainModule(this);
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Empty here; Unity removes the system's live particles.
        /// </summary>
        public void Clear() { }
    }
}

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject { }
}
