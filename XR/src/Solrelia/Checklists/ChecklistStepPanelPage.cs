/*
 * Base for each page of the step panel. Initialise runs once to cache the checklists manager
 * singleton and the owning panel, and UpdateInterfaceForStep records the step that subclasses
 * read. Subclasses override both methods and call the base version; SetActive shows or hides the
 * page's GameObject.
 */
namespace Solrelia.Checklists { // open namespace

using UnityEngine;
using UnityEngine.UI;

public class ChecklistStepPanelPage : MonoBehaviour
{
    [SerializeField]
    private GameObject _tabGraphic;

    public GameObject TabGraphic { get { return _tabGraphic; } }

    protected bool _hasInitialised;
    protected ChecklistsManager _checklistsManager;
    protected ChecklistStepPanel _stepPanel;
    protected ChecklistStep _currentStep;

    public virtual void Initialise(ChecklistStepPanel stepPanel)
    {
        // The check makes repeated calls harmless. Overrides test the same flag before calling
        // here, because this method is what sets it.
        if (!_hasInitialised)
        {
            _checklistsManager = ChecklistsManager.Instance;
            _stepPanel = stepPanel;
            _hasInitialised = true;
        }
    }

    public virtual void UpdateInterfaceForStep(ChecklistStep step)
    {
        _currentStep = step;
    }

    public virtual void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
} // close namespace
