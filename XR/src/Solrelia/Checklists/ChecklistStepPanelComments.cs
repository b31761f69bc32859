/*
 * Drives the comments page of a checklist step panel. It shows the step's text comment, lets the
 * host type or dictate it, offers predefined responses as an alternative to typing, and starts
 * picture, video or audio capture through the shared comments view model. Initialise must run
 * first, because it fetches the view model and the checklists manager that later calls use, and
 * UpdateInterfaceForStep sets the step the other methods read. Starting a capture subscribes to
 * the view model's upload event; its handler passes the uploaded comment's GUID to the owning step
 * panel and then unsubscribes. Text edits are committed through the step panel's
 * ForceStepCommentWrite.
 */
namespace Solrelia.Checklists { // open namespace

using Comments;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


public class ChecklistStepPanelComments : ChecklistStepPanelPage
{
    [Header("Step Comment")]
    [SerializeField]
    private GameObject _textCommentInputGroup;
    [SerializeField]
    private TMP_InputField _commentInputField;
    [SerializeField]
    private Button _viewCommentButton;
    [SerializeField]
    private TextMeshProUGUI _viewCommentButtonText;
    [SerializeField]
    private HorizontalLayoutGroup _stepCommentLayoutGroup;

    [Header("Predefined Comment Responses")]
    [SerializeField]
    private GameObject _predefinedCommentResponsesGroup;
    [SerializeField]
    private GameObject _predefinedResponsesToggle;
    [SerializeField]
    private GameObject _predefinedResponsesToggleOnGraphic;
    [SerializeField]
    private Transform _predefinedResponseButtonParent;
    [SerializeField]
    private StepPredefinedCommentResponseButton _predefinedResponseButtonPrefab;
    /// <summary>
    /// Response strings offered for every step; both UpdateInterfaceForStep and opening the
    /// response view build rows from this one list.
    /// </summary>
    [SerializeField]
    private List<string> _exampleResponses;
    
    [Header("Debug")]
    [SerializeField]
    private bool _debugHasResponses = true;

    private CommentsViewModel _commentsVM;
    /// <summary>
    /// Pooled rows reused across steps: row i always shows response i, and surplus rows are hidden
    /// rather than destroyed.
    /// </summary>
    private List<StepPredefinedCommentResponseButton> _instantiatedPredefinedResponseButtons = new List<StepPredefinedCommentResponseButton>();
    /// <summary>
    /// Tracks which view is showing, so the toggle button can flip it.
    /// </summary>
    private bool _showingPredefinedResponses;

    public string CommentText { get { return _commentInputField.text; } }

    public override void Initialise(ChecklistStepPanel stepPanel)
    {
        // The guard prevents repeated calls from adding HostStatusChanged more than once.
        if (!_hasInitialised)
        {
            base.Initialise(stepPanel);
            _commentsVM = ApplicationManager.Instance.CommentsVM;

            _checklistsManager.HostStatusChanged += OnHostStatusChanged;
            // Applies the current presenter status now, since the event only reports later
            // changes.
            OnHostStatusChanged(BaseNetworkClientMain.Instance.IsPresenter);
            // The page starts on the text input view.
            SetShowingPredefinedResponsesState(false);
        }

    }

    private void OnDestroy()
    {
        // _checklistsManager stays null if Initialise never ran, so there is nothing to
        // unsubscribe in that case.
        if (_checklistsManager != null)
        {
            _checklistsManager.HostStatusChanged -= OnHostStatusChanged;
        }
    }

    private void OnEnable()
    {
        // Re-runs the spacing fix each time the page becomes active.
        FixLayout();
    }

    public void OnHostStatusChanged(bool isHost)
    {
        // Non-hosts can read the comment but cannot edit it.
        _commentInputField.readOnly = !isHost;
        _commentInputField.interactable = isHost;
    }

    public override void UpdateInterfaceForStep(ChecklistStep step)
    {
        base.UpdateInterfaceForStep(step);
        // Replaces whatever is in the field with the comment stored on the new step.
        _commentInputField.text = step.Comment;

        SetCommentButtonState();

        // Rebuilds the rows so their selected marks match the new step's comment.
        EnsureCorrectStepPredefinedResponseRows(_exampleResponses);
    }

    public void ResetInterface()
    {
        SetShowingPredefinedResponsesState(false);
    }
    public void OnChecklistCommentInputFieldEndEdit(string commentText)
    {
        // Ending an edit commits the comment by handing the write to the step panel.
        _stepPanel.ForceStepCommentWrite();
    }

    #region Comment attach

    /// <summary>
    /// Picture, video and audio capture share one sequence. Presses during Recording or Saving are
    /// ignored, playback in Reviewing is closed first, and record mode is entered before the
    /// specific capture starts. Host changes are then blocked.
    /// </summary>
    public void CommentsScreenshot()
    {
        // If already in active comment flow, just ignore button press
        if (_commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Recording
            || _commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Saving)
        {
            return;
        }
        // Close current comment panel first
        if (_commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Reviewing)
        {
            _commentsVM.PlaybackMode(false);
        }
        OnEnterCommentRecordMode();
        _commentsVM.PictureComment();

        // Stops the host from changing while this capture is in progress.
        ApplicationManager.Instance.CanChangeHost = false;
    }

    /// <summary>
    /// Same sequence as CommentsScreenshot, ending in a video capture.
    /// </summary>
    public void CommentsVideo()
    {
        // If already in active comment flow, just ignore button press
        if (_commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Recording
            || _commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Saving)
        {
            return;
        }
        // Close current comment panel first
        if (_commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Reviewing)
        {
            _commentsVM.PlaybackMode(false);
        }
        OnEnterCommentRecordMode();
        _commentsVM.VideoComment();

        ApplicationManager.Instance.CanChangeHost = false;
    }

    /// <summary>
    /// Same sequence as CommentsScreenshot, ending in an audio capture.
    /// </summary>
    public void CommentsAudio()
    {
        // If already in active comment flow, just ignore button press
        if (_commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Recording
            || _commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Saving)
        {
            return;
        }
        // Close current comment panel first
        if (_commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Reviewing)
        {
            _commentsVM.PlaybackMode(false);
        }
        OnEnterCommentRecordMode();
        _commentsVM.AudioComment();

        ApplicationManager.Instance.CanChangeHost = false;
    }

    #endregion

    #region VoiceDictation

    public void OnTextCommentDictateButtonPressed()
    {        
        // Dictation fills the same input field and then calls ForceStepCommentWrite as its
        // completion callback, the same commit path as a manual edit.
        _stepPanel.DictationPanel.StartDictationForInputField(_commentInputField, _stepPanel.ForceStepCommentWrite);
    }

    #endregion
    #region SessionCommentAttach

    /// <summary>
    /// Every entry into record mode adds one upload subscription, and
    /// OnSessionCommentUploadCompleted removes it after the first upload it receives.
    /// </summary>
    private void OnEnterCommentRecordMode()
    {
        Debug.LogWarning("Entered comment record mode from Checklist Step Panel");

        _commentsVM.SetRecordModeState(true);

        // Subscribe to upload completed calls (to attach newly uploaded comments to checklist steps)
        _commentsVM.CommentUploadCompleted += OnSessionCommentUploadCompleted;
    }

    /// <summary>
    /// Declared async void because it is a button handler. It is ignored while a capture is
    /// recording or saving. Otherwise it looks up the step's attached comment by its GUID string
    /// and hands the result to the view model for viewing.
    /// </summary>
    public async void OnViewAttachedSessionCommentButtonPressed()
    {
        if (_commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Recording
            || _commentsVM.CurrentCommentingState == BaseCommentsViewModel.CommentingState.Saving)
        {
            return;
        }
        Debug.LogWarning("Requesting view of session comment with GUID " + _currentStep.AttachedSessionCommentGUID);
        // The web request is awaited, so the calling thread is not blocked while it waits.
        var (comment, _) = await XR.External.WebClientManager.Instance.GetCommentAsync(_currentStep.AttachedSessionCommentGUID);
        Debug.LogWarningFormat("Got comment with author = {0}, sessionName = {1}", comment.Author, comment.SessionName);

        Debug.LogError("ChecklistsStepPanelComments was doing some call to MenuRowComments here");

        _commentsVM.AcquireCommentToView(comment);
    }

    /// <summary>
    /// A one-shot handler: it forwards the GUID to the step panel so it can be stored on the step,
    /// then detaches itself.
    /// </summary>
    private void OnSessionCommentUploadCompleted(Guid commentGUID)
    {
        Debug.LogWarning("In OnSessionCommentCompleted with comment GUID = " + commentGUID.ToString());
        _stepPanel.CommentUploadCompleted(commentGUID);
        _commentsVM.CommentUploadCompleted -= OnSessionCommentUploadCompleted; // no need to sub anymore
    }

    /// <summary>
    /// Runs once the GUID is on the step. It closes the comment flow and re-enables the view
    /// button, which now finds a GUID.
    /// </summary>
    public void OnCommentGUIDSavedToStep()
    {
        _commentsVM.CloseAfterUploadFinished();
        SetCommentButtonState();
    }


    #endregion

    private void SetCommentButtonState()
    {
        // A step counts as having an attachment only when its GUID string is not null or empty and
        // does not equal the string form of Guid.Empty.
        bool valid = !String.IsNullOrEmpty(_currentStep.AttachedSessionCommentGUID) && _currentStep.AttachedSessionCommentGUID != Guid.Empty.ToString();

        _viewCommentButton.interactable = valid;
        _viewCommentButtonText.text = valid ? "View Attached Comment" : "No Attached Comment";
    }

    #region PredefinedResponses

    public void OnPredefinedResponsesButtonPressed()
    {
        SetShowingPredefinedResponsesState(!_showingPredefinedResponses);
    }

    /// <summary>
    /// Shows either the text input group or the response group, never both, and keeps the toggle
    /// graphic in step with the flag.
    /// </summary>
    private void SetShowingPredefinedResponsesState(bool showPredefinedResponses)
    {
        // Rows are refreshed only when opening, so closing the view leaves the rows as they are.
        if (showPredefinedResponses && _debugHasResponses)
        {
            EnsureCorrectStepPredefinedResponseRows(_exampleResponses);
        }
        // Set display graphic
        _showingPredefinedResponses = showPredefinedResponses;
        _predefinedResponsesToggleOnGraphic.SetActive(showPredefinedResponses);

        _textCommentInputGroup.SetActive(!showPredefinedResponses);
        _predefinedCommentResponsesGroup.SetActive(showPredefinedResponses);
    }

    /// <summary>
    /// Matches the pooled rows to the list of responses. For example, with 3 responses and 5
    /// existing rows, rows 0 to 2 are filled and shown and rows 3 and 4 are hidden. With 4
    /// responses and 2 rows, two new rows are instantiated first.
    /// </summary>
    private void EnsureCorrectStepPredefinedResponseRows(List<string> responses)
    {
        _predefinedResponsesToggle.SetActive(_debugHasResponses);

        int index = 0;
        foreach (String response in responses)
        {
            if (index >= _instantiatedPredefinedResponseButtons.Count)
            {
                _instantiatedPredefinedResponseButtons.Add(Instantiate(_predefinedResponseButtonPrefab, _predefinedResponseButtonParent));
            }

            // Passes the step's stored comment, so each row marks itself selected only when its
            // text matches that comment exactly.
            _instantiatedPredefinedResponseButtons[index].SetLinkedResponse(response, this, _currentStep.Comment);
            _instantiatedPredefinedResponseButtons[index].gameObject.SetActive(true);
            index++;
        }

        // If we have more rows than we need, hide the extras
        if (index < _instantiatedPredefinedResponseButtons.Count)
        {
            for (int i = index; i <= _instantiatedPredefinedResponseButtons.Count - 1; i++)
            {
                _instantiatedPredefinedResponseButtons[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Writes the response into the field, commits it, and then re-marks the rows. The re-marking
    /// reads _currentStep.Comment, so it shows the new response only if the write has already
    /// stored it on the step.
    /// </summary>
    public void PredefinedResponseSelected(string response)
    {
        _commentInputField.text = response;
        _stepPanel.ForceStepCommentWrite();
        UpdatePredefinedResponseRowSelectedStates();
    }

    void UpdatePredefinedResponseRowSelectedStates()
    {
        // Visits every pooled row, including hidden ones.
        foreach (StepPredefinedCommentResponseButton instantiatedButton in _instantiatedPredefinedResponseButtons)
        {
            instantiatedButton.EvaluateSelectedState(_currentStep.Comment);
        }
    }


    #endregion

    #region Fixes

    public void FixLayout()
    {
        // StartCoroutine needs an active GameObject; OnEnable is one caller where that holds.
        StartCoroutine(FixStepCommentDisplay());
    }

    private IEnumerator FixStepCommentDisplay() // UIs in Unity are fun!
    {
        // Changing spacing marks the layout group dirty. Setting it to 0 and then back to 5 after
        // the frame ends forces a second layout pass with the sizes that frame settled on.
        _stepCommentLayoutGroup.spacing = 0;
        yield return new WaitForEndOfFrame();
        _stepCommentLayoutGroup.spacing = 5;
    }

    #endregion
}

} // close namespace
