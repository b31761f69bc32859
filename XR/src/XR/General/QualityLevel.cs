/*
 * Asset holding one quality preset: materials for opaque, transparent and point geometry, plus
 * shadow and probe settings for renderers. QualityManager holds an array of these and serves the
 * fields of its selected index.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace XR.General
{
    [CreateAssetMenu(fileName = "QualityLevel", menuName = "Contoso/Quality Level")]
    public class QualityLevel : ScriptableObject
    {
        public string Name = string.Empty;

        [Header("Materials")]
        public Material opaque;
        public Material transparent;
        public Material points;

        [Header("Render Settings")]
        public ShadowCastingMode castShadows;
        public bool receiveShadows;
        public LightProbeUsage useLightProbes;
        public ReflectionProbeUsage useReflectionProbes;

        [Header("Advanced Settings")]
        public float renderScale = 1.0f;
        public string qualityName = "VR Quality";
    }
}
