/*
 * Shows one named row with an optional toggle and passes its button and toggle events to the
 * callbacks given to SetIdentifierRow. A null callback makes the matching event do nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DalriRa
{
    public class CaldedorNodeIdentifierRow : MonoBehaviour
    {
        [SerializeField] private GameObject _rowPadding;

        [Header("UI Content")]
        [SerializeField] private TextMeshProUGUI _nameText;
        [SerializeField] private GameObject _toggleContainer;
        [SerializeField] private Toggle _toggle;

        private System.Action _onRowButtonPressed;
        private System.Action<bool> _onRowTogglePressed;

        public void SetIdentifierRow(string nodeName, System.Action onRowButtonPressed, System.Action<bool> onRowTogglePressed)
        {
            _nameText.text = nodeName;

            _onRowButtonPressed = onRowButtonPressed;
            _onRowTogglePressed = onRowTogglePressed;
            // Each setup starts with the toggle off, and the toggle is shown only when a toggle
            // callback is given.
            _toggle.isOn = false;
            _toggleContainer.SetActive(_onRowTogglePressed != null);
        }

        public void OnRowButtonPressed()
        {
            if(_onRowButtonPressed != null)
            {
                _onRowButtonPressed();
            }
        }

        public void OnExpandToggleValueChanged(bool expandValue)
        {

        }

        public void OnRowTogglePressed(bool state)
        {
            if(_onRowTogglePressed != null)
            {
                _onRowTogglePressed(state);
            }
        }
    }
}
