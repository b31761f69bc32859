/*
 * Wraps a GraphicsSettingsSelectionUIController as the settings control for one option that has a
 * list of named values. SetUI fills the controller with the interface entry's strings, registers
 * them with the preset helper and subscribes to index changes. Each index change is forwarded to
 * OnValueChanged together with this control's option.
 */
using UnityEngine;
using TMPro;
using System;

namespace Solrelia.GraphicsSettings
{
	public class GraphicsSettingsSelection : GraphicsSettingsControl
    {
        [Header("Button Visuals")]
        [SerializeField]
        CanvasGroup _leftButton;
        [SerializeField]
        CanvasGroup _rightButton;

        [Header("State Value Text")]
        [SerializeField]
        TextMeshProUGUI _valueText;

        [Header("Lower State Indicators")]
        [SerializeField]
        Transform _stateIndicatorsContainer;
        [SerializeField]
        StateIndicatorGraphicHandler _stateIndicator;

        [SerializeField]
        float _inactiveButtonStateValue = 0.3f;

        [Header("Selection UI")]
        [SerializeField]
        private GraphicsSettingsSelectionUIController _selectionUIController;

        public Action<GraphicsSettingsInterfaceOptionTypeEnum, int> OnValueChanged;

        public override GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Selection;

        public override void SetUI(GraphicsSettingsInterfaceControl controlDetails,
                                   GraphicsSettingsPresetHelper graphicsSettingsPresetHelper)
        {
            base.SetUI(controlDetails, graphicsSettingsPresetHelper);
            // Direct cast: a control entry of another subtype throws InvalidCastException instead
            // of yielding null.
            GraphicsSettingsInterfaceControlSelection graphicsSettingsSelectionControlDetails = (GraphicsSettingsInterfaceControlSelection)controlDetails;
            _selectionUIController.SetUI(graphicsSettingsSelectionControlDetails.SelectionValues);
            graphicsSettingsPresetHelper.AddDisplayedSettingsValues(ControlOptionType, graphicsSettingsSelectionControlDetails.SelectionValues);
            // SetSelectionValue changes the index without raising this event, so values pushed
            // from the preset are not sent back to the manager; only button presses reach the
            // handler.
            _selectionUIController.OnValueChanged = OnSelectionValueChanged;
        }

        public void SetSelectionValue(int value)
        {
            _selectionUIController.SetValue(value);
        }

        private void OnSelectionValueChanged(int value)
        {
            OnValueChanged?.Invoke(_controlOptionEnum, value);
        }
    }
}
