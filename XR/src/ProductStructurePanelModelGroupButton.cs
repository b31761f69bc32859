/*
 * Drives one list button that stands for a whole list of assemblies: the first assembly supplies
 * the base button's thumbnail, name and outline binding, while the lock toggle summarises every
 * member. UpdateLockToggle recounts the locked ids and scenery members, and
 * OnLockToggleValueChanged decides whether to lock or unlock from those cached counts.
 * InitialiseButton must run before anything else, because it creates the locked-id list that every
 * recount clears.
 */
using System.Collections.Generic;
using Tallafen.ProductionLayout;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;

/// <summary>
/// This class represents a clickable button which defines a grouping of models (with the same name) in the Model Listing Panel. 
/// Inherits from ProductStructurePanelModelButton
/// </summary>
public class ProductStructurePanelModelGroupButton : ProductStructurePanelModelButton
{
    //UI for identifying count of models in button
    [Header("Grouped UI Elements")]
    [SerializeField]
    private TextMeshProUGUI _groupCount;

    [SerializeField] private GameObject _groupCountContainer;
    [SerializeField] private RectTransform _textArea;

    [SerializeField]
    private ThreeStateToggleHandler _threeStateLockToggle;

    //The models which the top level model represents
    private List<CADAssembly> _assemblyGroup;

    /// <summary>
    /// Ids of group members whose layout data is of type Locked; rebuilt from scratch on each
    /// UpdateLockToggle and null until InitialiseButton runs.
    /// </summary>
    private List<int> _lockedIds;
    /// <summary>
    /// Number of group members that have a scenery instance; these are left out of every lock and
    /// unlock.
    /// </summary>
    private int _numberOfSceneryComponents;
    private ComponentManager _compManager;
    private const string AVAILABLE_TOOLTIP_MESSAGE = "Lock/Unlock the group of Components";
    private const string UNAVAILABLE_TOOLTIP_MESSAGE = "This group consists only of Scenery. Scenery cannot be locked";


    /// <summary>
    /// Initialises the group model button with all of the assemblies which is contains
    /// </summary>
    public void InitialiseButton(ModelListingOverlay panel, List<CADAssembly> assemblyGroup)
    {
        // Created before UpdateButton because the base UpdateButton calls the overridden
        // UpdateLockToggle, which clears this list.
        _lockedIds = new List<int>();

        SetPanelReference(panel);
        UpdateButton(assemblyGroup);
    }

    /// <summary>
    /// Updates the model button with the most current assembly reference
    /// </summary>
    public void UpdateButton(List<CADAssembly> assemblyGroup)
    {
        _assemblyGroup = assemblyGroup;

        // The group is stored on the previous line so that the overridden UpdateLockToggle,
        // reached through the base call, already counts over every member; an empty list fails
        // here at index 0.
        UpdateButton(assemblyGroup[0]);
        _groupCountContainer.SetActive(true);
        _groupCount.text = assemblyGroup.Count.ToString();
        // Rebuilds the layout now, so the text area is sized for the new count text without
        // waiting for the next layout pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_textArea);

        if (_compManager == null)
        {
            _compManager = BaseComponentManager.Instance;
        }
    }

    /// <summary>
    /// This method is called when the button is pressed, it opens the information menu for the grouped models, overriding the base class behaviour
    /// </summary>
    public override void OnButtonPressed()
    {
        Panel.HighlightModelStateChanged(false, Assembly, false); //This is required to ensure proper highlight behaviour if hovering and then pressing button
        Panel.ShowInfoForGroupedModels(Assembly);
    }

    /// <summary>
    /// The outcome comes from the counts cached by UpdateLockToggle, not from isOn: none locked
    /// locks every non-scenery member, all non-scenery members locked unlocks them, and a partial
    /// state locks only the unlocked ones. For example, with 5 members, 1 scenery and 2 locked, 2
    /// is not 4, so the 2 remaining members are locked.
    /// </summary>
    public override void OnLockToggleValueChanged(bool isOn)
    {
        LayoutBehaviour layoutBehaviour = LayoutBehaviour.Instance;
        List<int> affectedIds = new List<int>();

        bool lockType = true;
        if (_lockedIds.Count == 0)
        {
            foreach (CADAssembly assembly in _assemblyGroup)
            {
                if (!_compManager.HasSceneryInstance(assembly.InstanceId))
                {
                    affectedIds.Add(assembly.InstanceId);
                }
            }
        }
        else if (_lockedIds.Count == _assemblyGroup.Count - _numberOfSceneryComponents)
        {
            foreach (CADAssembly assembly in _assemblyGroup)
            {
                if (!_compManager.HasSceneryInstance(assembly.InstanceId))
                {
                    affectedIds.Add(assembly.InstanceId);
                }
            }

            lockType = false;
        }
        else
        {
            foreach (CADAssembly assembly in _assemblyGroup)
            {
                if (!_lockedIds.Contains(assembly.InstanceId) && !_compManager.HasSceneryInstance(assembly.InstanceId))
                {
                    affectedIds.Add(assembly.InstanceId);
                }
            }
        }

        foreach (int id in affectedIds)
        {
            if (lockType)
            {
                layoutBehaviour.ComponentLocked(id);
            }
            else
            {
                layoutBehaviour.ComponentUnlocked(id);
            }
        }
    }

    /// <summary>
    /// Refreshes only when the changed id belongs to a member of this group, found by a linear
    /// scan.
    /// </summary>
    protected override void LockStatusToggled(int instanceId, bool isLocked)
    {
        bool hasAssemblyInGroup = false;
        foreach (CADAssembly assembly in _assemblyGroup)
        {
            if (instanceId == assembly.InstanceId)
            {
                hasAssemblyInGroup = true;
                break;
            }
        }

        if (hasAssemblyInGroup)
        {
            UpdateLockToggle();
        }
    }

    protected override void UpdateLockToggle()
    {
        if (_compManager == null)
        {
            _compManager = BaseComponentManager.Instance;
        }

        if (_compManager != null)
        {
            // Counts are reset so the loop below reflects only the current layout data.
            _lockedIds.Clear();
            _numberOfSceneryComponents = 0;

            foreach (CADAssembly assembly in _assemblyGroup)
            {
                var id = assembly.InstanceId;
                var layoutData = _compManager.GetLayoutDataById(id);

                if (layoutData != null && layoutData.Type == LayoutComponent.ComponentType.Locked)
                {
                    _lockedIds.Add(id);
                }

                if (_compManager.HasSceneryInstance(id))
                {
                    _numberOfSceneryComponents++;
                }
            }

            // A group made only of scenery has nothing to lock, so the toggle is forced off and
            // disabled.
            if (_numberOfSceneryComponents == _assemblyGroup.Count)
            {
                _lockToggle.SetIsOnWithoutNotify(false);
                _lockToggle.interactable = false;
                _lockToggleTooltip.Description = UNAVAILABLE_TOOLTIP_MESSAGE;
                return;
            }

            {
                // State 0 means none locked, 2 means every lockable member is locked, and 1 means
                // some are. For example, 4 members with 1 scenery and 3 locked gives 3 == 4 - 1,
                // so the state is 2.
                int displayState;
                if (_lockedIds.Count == 0)
                {
                    displayState = 0;
                }
                else if (_lockedIds.Count == _assemblyGroup.Count - _numberOfSceneryComponents)
                {
                    displayState = 2;
                }
                else
                {
                    displayState = 1;
                }

                _threeStateLockToggle.SetToggleVisuals(displayState);
                _lockToggle.interactable = true;
                _lockToggleTooltip.Description = AVAILABLE_TOOLTIP_MESSAGE;
            }
        }
    }
}
