/*
 * Shows a question with a chosen mix of Yes, No and Cancel buttons and keeps one callback for each
 * button. Pressing a button deactivates the dialog's parent hierarchy and then calls the matching
 * callback, if there is one. Show sets only the text, buttons and callbacks, so the title has to
 * be set separately.
 */
using System;
using TMPro;
using UnityEngine;
using XR.Utility;

public class QuestionDialogViewModel : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI questionText;
    [SerializeField]
    private GameObject yesButton;
    [SerializeField]
    private GameObject noButton;
    [SerializeField]
    private GameObject cancelButton;
    [SerializeField]
    private TextMeshProUGUI _titleText;

    private Action _yesCallback;
    private Action _noCallback;
    private Action _cancelCallback;

    /// <summary>
    /// Flags let buttons be combined; Show tests each one with HasFlag, so None shows no buttons
    /// and All shows all three.
    /// </summary>
    [Flags]
    public enum Buttons
    {
        None = 0,

        Yes = 1,
        No = 2,
        YesNo = Yes | No,

        Cancel = 4,
        YesCancel = Yes | Cancel,
        NoCancel = No | Cancel,

        All = Yes | No | Cancel
    }

    public void Show(string question, Buttons buttons, Action yesCallback, Action noCallback = null,
        Action cancelCallback = null)
    {
        this.questionText.text = question;
        yesButton.SetActive(buttons.HasFlag(Buttons.Yes));
        noButton.SetActive(buttons.HasFlag(Buttons.No));
        cancelButton.SetActive(buttons.HasFlag(Buttons.Cancel));
        this._yesCallback = yesCallback;
        this._noCallback = noCallback;
        this._cancelCallback = cancelCallback;
        this.gameObject.EnsureActive();
    }

    public void Yes()
    {
        // Deactivation comes before the callback, so a callback that calls Show again is not
        // undone afterwards.
        gameObject.DeactivateParentHierarchy();
        _yesCallback?.Invoke();
    }

    public void No()
    {
        gameObject.DeactivateParentHierarchy();
        _noCallback?.Invoke();
    }

    public void Cancel()
    {
        gameObject.DeactivateParentHierarchy();
        _cancelCallback?.Invoke();
    }

    public void SetTitleText(string text)
    {
        if (_titleText != null)
        {
            _titleText.text = text;
        }
        else
        {
            Debug.LogError("Attempted to set title text of QDVM where titleText reference is null");
        }
    }
}
