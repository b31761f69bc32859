/*
 * Shows a step's summary and description as read-only text, and switches to editable fields when
 * the local user is host in ad hoc creation mode. Summary edits arrive through the edit group's
 * accepted event. Description edits arrive on end-edit directly or through dictation's write
 * callback. Initialise subscribes both events once and OnDestroy removes them.
 * UpdateInterfaceForStep fills the review copies and the edit copies alike, then rebuilds the text
 * layout.
 */
namespace Solrelia.Checklists { // open namespace

using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections;


public class ChecklistStepPanelDetails : ChecklistStepPanelPage
{
    [Header("Step Review Elements")]
    [SerializeField]
    private GameObject _stepReviewGroup;
    [SerializeField]
    private RectTransform _textParent;
    [SerializeField]
    private TextMeshProUGUI _summaryText;
    [SerializeField]
    private TextMeshProUGUI _descriptionText;

    [Header("Step Edit Elements")]
    [SerializeField]
    private GameObject _stepEditGroup;
    [SerializeField]
    private HorizontalLayoutGroup _editDescriptionLayoutGroup;
    [SerializeField]
    private InputFieldEditGroup _stepSummaryEditGroup;
    [SerializeField]
    private TMP_InputField _stepDescriptionInputField;

    public string DescriptionInputText { get { return _stepDescriptionInputField.text; } }

    public override void Initialise(ChecklistStepPanel stepPanel)
    {
        if (!_hasInitialised)
        {
            base.Initialise(stepPanel);
            _checklistsManager.AdhocCreationModeChanged += OnAdhocCreationModeChanged;
            _stepSummaryEditGroup.ValueEditAccepted += OnStepSummaryChangeApplied;
        }
    }

    private void OnEnable()
    {
        FixLayout();
    }

    private void OnDestroy()
    {
        _checklistsManager.AdhocCreationModeChanged -= OnAdhocCreationModeChanged;
        _stepSummaryEditGroup.ValueEditAccepted -= OnStepSummaryChangeApplied;
    }

    public override void UpdateInterfaceForStep(ChecklistStep step)
    {
        base.UpdateInterfaceForStep(step);
        // Filling both the review texts and the edit fields means switching modes always shows the
        // current values.
        _summaryText.text = _currentStep.Summary;
        _descriptionText.text = _currentStep.Description;
        _stepSummaryEditGroup.Text = _currentStep.Summary;
        _stepDescriptionInputField.text = _currentStep.Description;
        // An immediate rebuild resizes the text parent to the new text within this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_textParent);

        // Coroutines cannot start on an inactive object, so the delayed rebuild is skipped while
        // the page is hidden.
        if (gameObject.activeInHierarchy)
        {
            StartCoroutine(FixTextDisplayNextFrame());
        }
    }

    void OnStepSummaryChangeApplied(string summaryText)
    {
        _currentStep.SetSummary(summaryText);
    }


    public void OnAdhocCreationModeChanged(bool isAdhoc)
    {
        // The edit group appears only when both conditions hold; for example, ad hoc mode on a
        // non-host keeps the review group showing.
        bool isCreatingAdhocHostEntry = isAdhoc && _checklistsManager.IsHost;
        _stepReviewGroup.SetActive(!isCreatingAdhocHostEntry);
        _stepEditGroup.SetActive(isCreatingAdhocHostEntry);
    }



    #region VoiceDictation

    public void OnStepDescriptionDictateButtonPressed()
    {        
        // Dictation commits through the step panel's ForceStepDescriptionWrite, whereas a manual
        // end-edit calls SetDescription on the step directly.
        _stepPanel.DictationPanel.StartDictationForInputField(_stepDescriptionInputField, _stepPanel.ForceStepDescriptionWrite);
    }

    #endregion

    public void OnStepDescriptionInputFieldEndEdit(string text)
    {
        _currentStep.SetDescription(text);
    }

    // Called when step panel is opened
    public void FixLayout()
    {
        StartCoroutine(FixStepDescriptionDisplay());
    }

    /// <summary>
    /// A second rebuild after the frame ends, once the text meshes have updated, corrects sizes the
    /// first rebuild measured too early.
    /// </summary>
    private IEnumerator FixTextDisplayNextFrame() // UIs in Unity are fun!
    {
        yield return new WaitForEndOfFrame();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_textParent);
    }

    private IEnumerator FixStepDescriptionDisplay() // UIs in Unity are fun!
    {
        // Same spacing toggle as the comments page, here applied to the description edit row.
        _editDescriptionLayoutGroup.spacing = 0;
        yield return new WaitForEndOfFrame();
        _editDescriptionLayoutGroup.spacing = 5;
    }
}

} // close namespace
