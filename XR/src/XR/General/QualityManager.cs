using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Serialization;

namespace XR.General
{
    public class QualityManager : MonoBehaviour
    {
        [FormerlySerializedAs("qualityLevels")]
        [SerializeField] protected QualityLevel[] _qualityLevels;
        /// <summary>
        /// Starts at 0, so the highest quality applies until SetQuality is called.
        /// </summary>
        private int _qualityLevel;

        /// <summary>
        /// Get the current quality settings
        /// </summary>
        public int Level => _qualityLevel;
        /// <summary>
        /// These accessors throw if _qualityLevels is empty, since _qualityLevel is never negative.
        /// </summary>
        public Material OpaqueMaterial => _qualityLevels[_qualityLevel].opaque;
        public Material TransparentMaterial => _qualityLevels[_qualityLevel].transparent;
        public Material PointCloudMaterial => _qualityLevels[_qualityLevel].points;
        public ShadowCastingMode CastShadows => _qualityLevels[_qualityLevel].castShadows;
        public bool ReceiveShadows => _qualityLevels[_qualityLevel].receiveShadows;

        public LightProbeUsage UseLightProbes => _qualityLevels[_qualityLevel].useLightProbes;
        public ReflectionProbeUsage UseReflectionProbes => _qualityLevels[_qualityLevel].useReflectionProbes;

        /// <summary>
        /// Always reads index 0, whatever the current level.
        /// </summary>
        public Material HighQualityTransparentMaterial => _qualityLevels[0].transparent; // Get the material for our transparency shader in max (0) quality settings.

        /// <summary>Registered in Managers, where the lighting and the model loading look it up</summary>
        protected virtual void Awake()
        {
            Managers.Add<QualityManager>(this);
        }

        protected virtual void OnDestroy()
        {
            Managers.Remove<QualityManager>(this);
        }

        /// <summary>
        /// Temporarily change the quality level
        /// </summary>
        /// <param name="level">Index into the quality level array</param>
        public virtual void SetQuality(int level)
        {
            // Rejects out-of-range levels before storing, so the accessors above stay in bounds.
            // Only the index changes; existing renderers are not updated here.
            if (level < 0 || level >= _qualityLevels.Length)
            {
                throw new ArgumentOutOfRangeException("SetQuality level");
            }
            if (level != _qualityLevel)
            {
                _qualityLevel = level;
            }

        }
    }
}
