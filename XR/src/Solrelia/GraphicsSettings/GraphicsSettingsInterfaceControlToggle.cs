using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Defines a graphics settings interface toggle option.
    /// And some sub options that are available.
    ///
    /// A toggle can have a group of 'off sub options' that should
    /// become available when the toggle state is off. It can also
    /// have a group of 'on sub options' that become available when
    /// the toggle is on.
    ///
    /// So toggles are somewhat of a container that begets sub controls
    /// connected with the state of the toggle control.
    /// </summary>
    [CreateAssetMenu(fileName = "GraphicsSettingsInterfaceControlToggle", menuName = "Solrelia/Graphics Settings/UI Control/Toggle")]
    public class GraphicsSettingsInterfaceControlToggle : GraphicsSettingsInterfaceControl
        {
        /// <summary>
        /// The toggle swaps between the OffSubOptions and OnSubOptions sets according to its state.
        /// </summary>
        public override GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Toggle;

        [Header("Toggle Specific Values")]
        public string[] ToggleValues;

        [Header("Toggle Off Sub Menu Controls")]
        [Tooltip("Collection of menu controls that should be available when this toggle is in the 'Off' state")]
        public GraphicsSettingsInterfaceControl[] OffSubOptions;

        [Header("Toggle On Sub Menu Controls")]
        [Tooltip("Collection of menu controls that should be available when this toggle is in the 'On' state")]
        public GraphicsSettingsInterfaceControl[] OnSubOptions;
        }
    }
