/*
 * One row in the checklist overview, showing a step's summary and a status colour and icon looked
 * up from the checklists manager. SetStep binds the row to a step and the overview panel. It must
 * run before UpdateVisuals, selection or delete, all of which use those references. Selecting
 * reports the row to the overview panel, and delete removes the step by its index through the
 * manager.
 */
namespace Solrelia.Checklists { // open namespace

using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ChecklistStepPreviewRow : MonoBehaviour
{
    [SerializeField]
    private Button _button;
    [SerializeField]
    private TextMeshProUGUI _summaryText;
    [SerializeField]
    private Image _statusColorImage;
    [SerializeField]
    private Image _statusIconImage;
    [SerializeField]
    private Button _deleteStepButton;

    private ChecklistsManager _checklistsManager;
    private ChecklistOverviewPanel _overviewPanel;

    private ChecklistStep _checklistStep;
    public ChecklistStep LinkedStep { get { return _checklistStep; } }

    public void SetButtonInteractableState(bool isInteractable)
    {
        _button.interactable = isInteractable;
    }

    public void SetStep(ChecklistStep step, ChecklistOverviewPanel overviewPanel, bool canDelete)
    {
        // The manager is fetched on the first bind, because this row has no Initialise step.
        if (_checklistsManager == null)
        {
            _checklistsManager = ChecklistsManager.Instance;
        }

        _checklistStep = step;
        _overviewPanel = overviewPanel;
        _summaryText.text = step.Summary;
        // The delete button shows only when the caller allows deletion.
        _deleteStepButton.gameObject.SetActive(canDelete);

        SetStatusIndicator(step.StepStatus);
    }

    public void UpdateVisuals()
    {
        _summaryText.text = _checklistStep.Summary;
        SetStatusIndicator(_checklistStep.StepStatus);
    }

    void SetStatusIndicator(StepStatus status)
    {
        // Status maps to a colour and sprite pair held by the manager, so every row shows a given
        // status the same way.
        StepStatusIndicatorSettings settings = _checklistsManager.GetStepIndicatorSettings(status);

        _statusColorImage.color = settings.Color;
        _statusIconImage.sprite = settings.Sprite;
    } 

    public void ChecklistStepRowSelected()
    {
        _overviewPanel.RowSelected(this);
    }

    public void OnDeleteStepButtonPressed()
    {
        // Uses the step's StepIndex as it stands when the button is pressed.
        _checklistsManager.RemoveStepAtIndex(_checklistStep.StepIndex);
    }

}

} // close namespace
