/*
 * Checklist UI screens, from picking a checklist and instance to step details, plus no-host and
 * undefined.
 */
namespace Solrelia.Checklists
{
    public enum ChecklistInterfaceState
    { 
        SelectChecklistIdentifier = 0,
        SelectChecklistInstance = 1,
        ChecklistOverview = 2,
        StepDetails = 3,
        NoHostChecklist = 4,
        Undefined = 5
    }

}
