using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Represents a displayed piece of text that can be switched to an input field (i.e. an editable one).</summary>
public class InputFieldEditGroup : MonoBehaviour
{
    [Header("Display Group")]
    [SerializeField] private TextMeshProUGUI _displayText;
    [SerializeField] private GameObject _textDisplayGroup;
    [SerializeField] private Button _editTextButton;

    [Header("Edit Group")]
    [SerializeField] private GameObject _editTextGroup;
    [SerializeField] private TMP_InputField _editTextInputField;

    /// <summary>Fires when the accept button is pressed. Provides a reference to the new text.</summary>
    public System.Action<string> ValueEditAccepted;
    /// <summary>
    /// Set on each edit start; stays null until the first edit, in which case discard keeps the
    /// display text.
    /// </summary>
    private string _textBeforeEdit;
    private bool _currentlyEditingText;

    /// <summary>Whether the text may currently be edited; an edit in progress is discarded when this is turned off.</summary>
    private bool _canEdit;

    #region Interface
    public bool CanEdit
    {
        get => _canEdit;
        set
        {
            _canEdit = value;
            // Turning editing off hides the edit button and throws away any edit in progress.
            _editTextButton.gameObject.SetActive(_canEdit);
            if (_currentlyEditingText && !_canEdit)
                this.OnDiscardEditButtonPressed();
        }
    }

    public string Text
    {
        get => _displayText.text;
        set
        {
            // An external text change cancels an open edit before the new text is shown, so the
            // stale input is not accepted afterwards.
            if(_currentlyEditingText)
                this.OnDiscardEditButtonPressed();
            _displayText.text = value;
        }
    }
    
    public string TextBeforeEdit => _textBeforeEdit;

    public void OnEditTextButtonPressed()
    {
        // Saved before editing starts so that discard can restore it.
        _textBeforeEdit = _displayText.text;
        _editTextInputField.text = _displayText.text;
        // Selection waits until the end of the frame, after the edit group is switched active
        // below; selecting an inactive field would not take focus.
        StartCoroutine(SelectInputFieldAfterFrame(_editTextInputField));
        SetEditingTextInterfaceState(true);
    }

    private IEnumerator SelectInputFieldAfterFrame(TMP_InputField inputField)
    {
        yield return new WaitForEndOfFrame();
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(inputField.gameObject, null);
        _editTextInputField.Select();
        _editTextInputField.ActivateInputField();
    }

    /// <summary>Aligns the edit field with the displayed text.</summary>
    public void SetInputFieldToDisplayText()
    {
        _editTextInputField.text = _displayText.text;
    }

    public void OnAcceptEditButtonPressed()
    {
        string text = _editTextInputField.text;
        _displayText.text = text;
        // The UI switches back before listeners run, so a handler can reopen editing or change
        // Text.
        SetEditingTextInterfaceState(false);

        if (ValueEditAccepted != null)
            ValueEditAccepted.Invoke(text);
    }

    public void OnDiscardEditButtonPressed()
    {
        if (_textBeforeEdit != null)
            _displayText.text = _textBeforeEdit;
        this.SetInputFieldToDisplayText();
        SetEditingTextInterfaceState(false);
    }
    #endregion

    private void SetEditingTextInterfaceState(bool isEditing)
    {
        // The display and edit groups are always shown opposite each other.
        _currentlyEditingText = isEditing;
        _textDisplayGroup.SetActive(!isEditing);
        _editTextGroup.SetActive(isEditing);
    }
}
