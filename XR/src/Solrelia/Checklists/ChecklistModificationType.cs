/*
 * Kinds of checklist edit numbered 0 to 11: values 0 to 4 change the checklist itself, and values
 * 5 to 11 change a single step.
 */
namespace Solrelia.Checklists
{
    public enum ChecklistModificationType
    { 
        ChecklistNameChanged = 0,
        ChecklistSummaryChanged = 1,
        ChecklistDescriptionChanged = 2,
        ChecklistStepAdded = 3,
        ChecklistStepRemoved = 4,
        StepStatus = 5,
        StepSummary = 6,
        StepDescription = 7,
        StepPinTransform = 8,
        StepTextComment = 9,
        StepLinkedSessionComment = 10,
        StepLinkedPartsChanged = 11
    }
}
