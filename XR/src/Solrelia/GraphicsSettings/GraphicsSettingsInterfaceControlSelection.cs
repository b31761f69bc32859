using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Defines a graphics settings interface selection option. Use this to create new selection options.
    /// </summary>
    [CreateAssetMenu(fileName = "GraphicsSettingsInterfaceControlSelection", menuName = "Solrelia/Graphics Settings/UI Control/Selection")]
    public class GraphicsSettingsInterfaceControlSelection : GraphicsSettingsInterfaceControl
        {
        /// <summary>
        /// Each entry in SelectionValues is one option that can be chosen.
        /// </summary>
        public override GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Selection;

		[Header("Selection Specific Values")]
        public string[] SelectionValues;
		}
	}
