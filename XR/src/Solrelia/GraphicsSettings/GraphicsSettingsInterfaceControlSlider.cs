using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Defines a graphics settings interface slider option. Use this to create new slider options.
    /// </summary>
    [CreateAssetMenu(fileName = "GraphicsSettingsInterfaceControlSlider", menuName = "Solrelia/Graphics Settings/UI Control/Slider")]
    public class GraphicsSettingsInterfaceControlSlider : GraphicsSettingsInterfaceControl
        {
        public override GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Slider;

		[Header("Slider Specific Values")]
        public float MinValue;

		/// <summary>
		/// The range runs from MinValue to MinValue + IncrementSize * NumberOfIncrements. For
		/// example, 0, 10 and 15 give 0 to 150.
		/// </summary>
		public float IncrementSize;

		public int NumberOfIncrements;

		public bool WholeNumbers = false;
        }
    }
