/*
 * Lists the parts linked to a checklist step as pooled preview rows, and shows host-only controls
 * such as unlinking all parts. Each step update first removes null parts from the step, then
 * reuses, adds or hides rows to match the list. It then sets row interactivity from host status
 * and toggles the empty message and the unlink button. A later host change only toggles the host
 * elements; row interactivity is refreshed on the next step update.
 */
namespace Solrelia.Checklists { // open namespace

using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Tallafen.ProductionLayout;

public class ChecklistStepPanelSelectedParts : ChecklistStepPanelPage
{
    [SerializeField]
    private Transform _partsPreviewContainer;
    [SerializeField]
    private ChecklistStepLinkedPartPreviewRow _stepPreviewRowPrefab;
    [SerializeField]
    private GameObject _hostInterfaceElements;
    [SerializeField]
    private ButtonBehaviour _unlinkAllPartsButton;
    [SerializeField]
    private GameObject _noLinkedPartsMessage;

    private List<ChecklistStepLinkedPartPreviewRow> _instantiatedPreviewRows = new List<ChecklistStepLinkedPartPreviewRow>();

    public override void Initialise(ChecklistStepPanel stepPanel)
    {
        if (!_hasInitialised)
        {
            base.Initialise(stepPanel);
            _checklistsManager.HostStatusChanged += OnHostStatusChanged;
            // Applies the current host status now, since the event only reports later changes.
            OnHostStatusChanged(_checklistsManager.IsHost);
        }
    }

    private void OnDestroy()
    {
        if (_checklistsManager != null)
        {
            _checklistsManager.HostStatusChanged -= OnHostStatusChanged;
        }
    }

    public override void UpdateInterfaceForStep(ChecklistStep step)
    {
        // Rows are built before the base stores the step, so the build works from the argument
        // rather than from _currentStep.
        EnsureCorrectPartPreviewRows(step);
        base.UpdateInterfaceForStep(step);
    }

    private void EnsureCorrectPartPreviewRows(ChecklistStep step)
    {
        // Null entries are removed first, so the rows and the counts below cover only live parts.
        step.RemoveNullParts();


        int index = 0;
        // For example, 2 linked parts with 4 pooled rows fills and shows rows 0 and 1, and hides
        // rows 2 and 3.
        foreach (ComponentInstance componentInstance in step.LinkedParts)
        {
            if (index >= _instantiatedPreviewRows.Count)
            {
                _instantiatedPreviewRows.Add(Instantiate(_stepPreviewRowPrefab, _partsPreviewContainer));
            }

            _instantiatedPreviewRows[index].SetPart(step, componentInstance);
            _instantiatedPreviewRows[index].gameObject.SetActive(true);
            index++;
        }

        // If we have more rows than we need, hide the extras
        if (index < _instantiatedPreviewRows.Count)
        {
            for (int i = index; i <= _instantiatedPreviewRows.Count - 1; i++)
            {
                _instantiatedPreviewRows[i].gameObject.SetActive(false);
            }
        }

        SetPreviewRowsInteractable(_checklistsManager.IsHost);
        // The empty message shows only when no parts remain, and the unlink button is enabled only
        // when at least one remains.
        _noLinkedPartsMessage.SetActive(step.LinkedParts.Count < 1);
        _unlinkAllPartsButton.interactable = step.LinkedParts.Count > 0;
    }


    private void SetPreviewRowsInteractable(bool interactable)
    {
        foreach (ChecklistStepLinkedPartPreviewRow previewRow in _instantiatedPreviewRows)
        {
            previewRow.SetButtonInteractableState(interactable);
        }
    }

    public void OnHostStatusChanged(bool isHost)
    {
        _hostInterfaceElements.SetActive(isHost);
    }

    public void OnUnlinkAllPartsButtonPressed()
    {
        // Acts on the step only; no rows are rebuilt here.
        _currentStep.UnlinkAllParts();
    }

}

} // close namespace
