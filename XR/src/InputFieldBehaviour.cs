using TMPro;

/// <summary>
/// A text input field that can be given the keyboard focus from code, ready for typing.
/// </summary>
public class InputFieldBehaviour : TMP_InputField
{
    public void SetInputFieldSelected()
    {
        Select();
        ActivateInputField();
    }
}
