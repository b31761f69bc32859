/*
 * Steps an index through a list of display strings with left and right buttons. It shows the
 * current string and one indicator per value, with only the current indicator highlighted.
 * SetValue sets the index without raising OnValueChanged. Button presses step the index by one,
 * refresh the visuals and raise OnValueChanged with the new index.
 */
using System;
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    public class GraphicsSettingsSelectionUIController : MonoBehaviour
    {
        [Header("Button Visuals")]
        [SerializeField]
        CanvasGroup _leftButton;
        [SerializeField]
        CanvasGroup _rightButton;

        [Header("State Value Text")]
        [SerializeField]
        TMPro.TextMeshProUGUI _valueText;

        [Header("Lower State Indicators")]
        [SerializeField]
        Transform _stateIndicatorsContainer;
        [SerializeField]
        StateIndicatorGraphicHandler _stateIndicator;

        [SerializeField]
        float _inactiveButtonStateValue = 0.3f;

        public Action<int> OnValueChanged;

        private StateIndicatorGraphicHandler[] _stateIndicators;
        private string[] _stateValues;
        /// <summary>
        /// Index into _stateValues; valid values run from 0 to _maxSelectionValue.
        /// </summary>
        private int _currentSelectionValue = 0;
        private int _maxSelectionValue;

        public void SetUI(string[] stateValues)
        {
            _stateValues = stateValues;

            int stateIndicatorCount = _stateValues.Length;
            // Example: three values give indices 0 to 2, so _maxSelectionValue is 2.
            _maxSelectionValue = stateIndicatorCount - 1;
            _stateIndicators = new StateIndicatorGraphicHandler[stateIndicatorCount];
            for (int i = 0; i < stateIndicatorCount; i++)
            {
                // One indicator is instantiated per value, in the same order as the strings.
                _stateIndicators[i] = GameObject.Instantiate(_stateIndicator, _stateIndicatorsContainer);
            }

            UpdateUI();
        }

        public void SetValue(int value)
        {
            _currentSelectionValue = value;
            UpdateUI();
        }

        public void OnChangeSelectionButtonPressed(bool nextSelection)
        {
            if (nextSelection)
            {
                // Each press moves exactly one step. The range is held by UpdateButtonStates,
                // which makes the left group non-interactable at 0 and the right group
                // non-interactable at _maxSelectionValue.
                _currentSelectionValue += 1;
            }
            else
            {
                _currentSelectionValue -= 1;
            }

            UpdateUI();
            OnValueChanged?.Invoke(_currentSelectionValue);
        }

        private void UpdateUI()
        {
            UpdateButtonStates();
            UpdateValueText();
            UpdateStateIndicatorGraphics();
        }

        private void UpdateButtonStates()
        {
            bool buttonActive = _currentSelectionValue > 0;
            _leftButton.interactable = buttonActive;
            // Buttons that cannot be used are dimmed to _inactiveButtonStateValue alpha. Example:
            // with 3 values at index 2, the left button is active at alpha 1 and the right button
            // is dimmed.
            _leftButton.alpha = buttonActive ? 1: _inactiveButtonStateValue;

            buttonActive = _currentSelectionValue < _maxSelectionValue;
            _rightButton.interactable = buttonActive;
            _rightButton.alpha = buttonActive ? 1 : _inactiveButtonStateValue;
        }

        private void UpdateValueText()
        {
            // Before SetUI the string and indicator arrays are null, so these updates are skipped
            // and only the button states change.
            if (_stateValues == null)
            {
                return;
            }

            _valueText.text = _stateValues[_currentSelectionValue];
        }

        private void UpdateStateIndicatorGraphics()
        {
            if (_stateIndicators == null)
            {
                return;
            }

            // Every indicator is dimmed first and then the current one is lit, so exactly one
            // stays highlighted.
            for (int i = 0; i <= _maxSelectionValue; i++)
            {
                _stateIndicators[i].SetState(false);
            }

            _stateIndicators[_currentSelectionValue].SetState(true);
        }
    }
}
