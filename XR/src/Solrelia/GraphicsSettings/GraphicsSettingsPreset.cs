/*
 * Stores one graphics quality preset as an inspector-edited asset, covering anti-aliasing, small
 * mesh culling, shadows, and desktop and VR settings. Name and Index are left out of XML
 * serialization, and the range attributes limit each value to its allowed steps.
 */
using System.Xml.Serialization;
using Solrelia.Editor.PropertyAttributes;
using UnityEngine;

namespace Solrelia.GraphicsSettings
    {
    [CreateAssetMenu(fileName = "GraphicsSettingsPreset", menuName = "Solrelia/Graphics Settings/Preset")]
	public class GraphicsSettingsPreset : ScriptableObject
		{
		#region Readonly
		/// <summary>
		/// Step sizes passed to MultipleOfWithinRange below; for example, 0.5 over 0 to 5 gives 11
		/// allowed values.
		/// </summary>
		private const float SmallMeshScreenPercentageIncrement = 0.5f;

        private const float ShadowCastDistanceIncrement = 10.0f;
		#endregion

		[XmlIgnore]
		public string
			Name = string.Empty;

		[XmlIgnore]
		public int
			Index = -1;

		[Header("Anti-Aliasing")]
		[Range(0, 3)]
		[Tooltip("Anti-Aliasing: 0 = Off, 1 = 2x, 2 = 4x, 3 = 8x")]
		public int AntiAliasing = 0;

		[Header("Small Mesh Screen Percentage")]
		[Tooltip("Small Mesh Screen Percentage, value should be multiplied by 0.5%, providing a value between 0% and 5%")]
		[MultipleOfWithinRange(SmallMeshScreenPercentageIncrement, 0.0f, 5.0f)]
		public float SmallMeshScreenPercentage;

		[Header("Shadows")]
		public
			bool CastShadows;
		/// <summary>
		/// From 0 to 150 in steps of 10, which gives 16 allowed distances.
		/// </summary>
		[MultipleOfWithinRange(ShadowCastDistanceIncrement, 0.0f, 150.0f)]
		public
			float ShadowCastDistance;
		[Tooltip("Soft Shadows toggles should only be available if Shadows are active")]
		public bool UseSoftShadows = true;
		[Tooltip("Shadow Quality, should only be available when Soft Shadows is active\n0 = Low, 1 = Medium, 2 = High")]
		[Range(0, 2)]
		public int ShadowQuality;

		[Header("Device Specific Settings")]
        [Header("Desktop Settings")]
        public bool
            Vsync = true;
        /// <summary>
        /// The desktop manager casts this to int before using it as the target frame rate, so 59.5
        /// becomes 59.
        /// </summary>
        public float
            FrameRateLimit = 60;

        [Header("VR Settings")]
        public float
            EyeTextureResolutionScale = 1.0f;
		}
    }
