/*
 * A button for one predefined comment response. It shows the response text and marks itself
 * selected when the step's comment equals that text. When pressed, it asks the comments page to
 * apply the response. The page then re-marks every row, so any other row that no longer matches
 * clears its mark.
 */
namespace Solrelia.Checklists { // open namespace

using TMPro;
using UnityEngine;

public class StepPredefinedCommentResponseButton : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _labelText;
    [SerializeField]
    private GameObject _selectedGraphic;

    private string _response;
    private ChecklistStepPanelComments _stepComments;

    public void SetLinkedResponse(string response, ChecklistStepPanelComments stepComments, string currentComment)
    {
        _labelText.text = response;
        _response = response;
        _stepComments = stepComments;
        EvaluateSelectedState(currentComment);
    }

    public void EvaluateSelectedState(string stringToCompare)
    {
        // A case-sensitive exact comparison; a null comment gives false.
        SetSelected(_response.Equals(stringToCompare));
    }

    public void OnPredefinedResponseButtonPressed()
    {
        _stepComments.PredefinedResponseSelected(_response);
        // Marks this row straight away, whatever the page's re-marking found.
        SetSelected(true);
    }

    private void SetSelected(bool selected)
    {
        _selectedGraphic.SetActive(selected);
    }

}

} // close namespace
