// Stand-in for the Unity engine's Universal Render Pipeline package: the pipeline asset's settings as state.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public int msaaSampleCount { get; set; } = 1;
        public float smallMeshScreenPercentage { get; set; }
        public float shadowDistance { get; set; } = 50f;
        public float renderScale { get; set; } = 1f;
    }
}
