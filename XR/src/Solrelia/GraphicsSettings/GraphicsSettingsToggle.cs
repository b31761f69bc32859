/*
 * Two-state settings control built on the selection controller: index 1 means on and any other
 * index means off. Besides reporting changes, it owns two lists of sub-controls, one offered while
 * it is on and one while it is off. Every change to its state or to its own availability
 * recomputes their availability. Because sub-controls can themselves be toggles, availability
 * cascades down nested levels.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    public class GraphicsSettingsToggle : GraphicsSettingsControl
    {
        [Header("Selection UI")]
        [SerializeField]
        private GraphicsSettingsSelectionUIController _selectionUIController;

        public Action<GraphicsSettingsInterfaceOptionTypeEnum, bool> OnValueChanged;

        /// <summary>
        /// Created lazily by AddSubMenuControl; stays null when the toggle has no sub-controls of
        /// that kind.
        /// </summary>
        private List<GraphicsSettingsControl> _subOffMenuControls;
        private List<GraphicsSettingsControl> _subOnMenuControls;

        private bool _toggleActive;

        public override GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Toggle;

        public override void SetUI(GraphicsSettingsInterfaceControl controlDetails, GraphicsSettingsPresetHelper graphicsSettingsPresetHelper)
        {
            base.SetUI(controlDetails, graphicsSettingsPresetHelper);
            GraphicsSettingsInterfaceControlToggle graphicsSettingsToggleControlDetails = (GraphicsSettingsInterfaceControlToggle)controlDetails;
            _selectionUIController.SetUI(graphicsSettingsToggleControlDetails.ToggleValues);
            graphicsSettingsPresetHelper.AddDisplayedSettingsValues(ControlOptionType, graphicsSettingsToggleControlDetails.ToggleValues);
            _selectionUIController.OnValueChanged = OnSelectionValueChanged;
            // The panel adds sub-controls before calling SetUI, so their availability is set from
            // the start.
            UpdateSubMenuControls(_controlAvailable && _toggleActive);
        }

        public override void SetAvailability(bool controlAvailable)
        {
            base.SetAvailability(controlAvailable);
            // Availability passes down, so an unavailable toggle makes both sub lists unavailable.
            UpdateSubMenuControls(_controlAvailable && _toggleActive);
        }

        /// <summary>
        /// Sub menu options are opened when the toggle is clicked. <paramref name="requiresToggleOn"/>
        /// denotes whether the sub menu option is shown when the toggle is on or when it is off.
        /// </summary>
        /// <param name="subMenuControl"></param>
        /// <param name="requiresToggleOn"></param>
        public void AddSubMenuControl(GraphicsSettingsControl subMenuControl, bool requiresToggleOn)
        {
            if (requiresToggleOn)
            {
                _subOnMenuControls ??= new List<GraphicsSettingsControl>();
                _subOnMenuControls.Add(subMenuControl);
            }
            else
            {
                _subOffMenuControls ??= new List<GraphicsSettingsControl>();
                _subOffMenuControls.Add(subMenuControl);
            }
        }

        public void SetToggleValue(bool active)
        {
            // Maps on to index 1 and off to index 0. This path does not raise OnValueChanged, so
            // preset-driven updates are not reported back.
            _selectionUIController.SetValue(active ? 1 : 0);
            ToggleButtonPressed(active);
        }

        private void OnSelectionValueChanged(int value)
        {
            bool active = (value == 1 ? true : false);
            ToggleButtonPressed(active);
            // Reports _toggleActive, which was just derived from the index.
            OnValueChanged?.Invoke(_controlOptionEnum, _toggleActive);
        }

        private void ToggleButtonPressed(bool toggleOn)
        {
            _toggleActive = toggleOn;
            UpdateSubMenuControls(_controlAvailable && _toggleActive);
        }

        private void UpdateSubMenuControls(bool controlActive)
        {
            if (_subOffMenuControls != null)
            {
                foreach (GraphicsSettingsControl graphicsSettingsControl in _subOffMenuControls)
                {
                    // Off sub-controls are available only while this toggle is available and off,
                    // and on sub-controls only while it is available and on. Example: available
                    // and off gives true to the off list and false to the on list; unavailable
                    // gives false to both.
                    graphicsSettingsControl.SetAvailability(_controlAvailable && !_toggleActive);
                }
            }

            if (_subOnMenuControls != null)
            {
                foreach (GraphicsSettingsControl graphicsSettingsControl in _subOnMenuControls)
                {
                    graphicsSettingsControl.SetAvailability(_controlAvailable && _toggleActive);
                }
            }
        }
    }
}
