using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An input and the button that submits it: pressing Return while the input is selected presses
/// the button, if it can be pressed.
/// </summary>
[System.Serializable]
public class InputSubmitPair
{
    [SerializeField]
    private Selectable _input;
    [SerializeField]
    private Button _submitButton;

    public void OnUpdateReturnDown(GameObject currentlySelected)
    {
        if (_input != null && currentlySelected == _input.gameObject && _submitButton != null && _submitButton.interactable)
        {
            _submitButton.onClick.Invoke();
        }
    }
}
