using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Tallafen.ProductionLayout;
using XR.CADLoad;
using XR.General;

/// <summary>
/// Overlay to display and manage a listing of models attached to the aplication.
/// </summary>
public class ModelListingOverlay : MonoBehaviour
{
    [SerializeField]
    private ProductStructurePanel _productStructurePanel;
    [SerializeField]
    private ErrorPanelViewModel _errorPanelVM;

    [Header("Header")]
    [SerializeField]
    private GameObject _headerTextModelListing;
    [SerializeField]
    private GameObject _headerTextGroupedModelListing;
    [SerializeField]
    private GameObject _backToGroupedModelListingButton;

    [Header("Model Listing")]
    [SerializeField]
    private ProductStructurePanelModelGroupButton _groupedModelButtonPrefab;
    [SerializeField]
    private ProductStructurePanelModelButton _modelButtonPrefab;
    [SerializeField]
    private GameObject _modelListingContainer;
    [SerializeField]
    private Transform _modelEntriesContainer;
    [SerializeField]
    private GameObject _groupedModelListingContainer;
    [SerializeField]
    private Transform _groupedModelEntriesContainer;

    [Header("Color Panel")]
    [SerializeField]
    private ProductStructureColorPicker _colorPicker;
    [SerializeField]
    private RectTransform _colorPickerRect;

    private ProductStructurePanelModelButton _currentColourPickerTarget = null;

    /// <summary>
    /// Keyed by assembly, so adding the same assembly twice throws; removal of an unknown assembly
    /// is ignored.
    /// </summary>
    private Dictionary<CADAssembly, ProductStructurePanelModelButton> _modelButtons =
        new Dictionary<CADAssembly, ProductStructurePanelModelButton>();
    /// <summary>
    /// Holds the individual buttons per source file id so a single group can be shown or hidden
    /// together; lists are created and dropped alongside _modelGroupings.
    /// </summary>
    private Dictionary<Guid, List<ProductStructurePanelModelButton>> _modelButtonsGroupedByGuid =
        new Dictionary<Guid, List<ProductStructurePanelModelButton>>();

    /// <summary>
    /// Each key is a source file id with at least one assembly; a group whose last assembly is
    /// removed loses its key.
    /// </summary>
    private Dictionary<Guid, List<CADAssembly>> _modelGroupings =
        new Dictionary<Guid, List<CADAssembly>>();
    private Dictionary<Guid, ProductStructurePanelModelGroupButton> _modelGroupingEntries =
        new Dictionary<Guid, ProductStructurePanelModelGroupButton>();
    /// <summary>
    /// Group buttons of emptied groups are kept hidden here and reused before any new instance is
    /// made.
    /// </summary>
    private List<ProductStructurePanelModelGroupButton> _inactiveGroupingEntries =
        new List<ProductStructurePanelModelGroupButton>();
    /// <summary>
    /// Guid.Empty means no single group is open; AddModelEntry compares new entries against this to
    /// decide whether they start hidden.
    /// </summary>
    private Guid _currentViewedModelGrouping = Guid.Empty;

    private List<CADAssembly> _models = new List<CADAssembly>();
    /// <summary>
    /// Hidden individual buttons kept for reuse, taken from the front of the list.
    /// </summary>
    private List<ProductStructurePanelModelButton> _inactiveModelEntries =
        new List<ProductStructurePanelModelButton>();

    private DisplayType _currentDisplayType = DisplayType.IndividualListing;
    /// <summary>
    /// True only while one group's models are shown inside the grouped display; in that state
    /// highlight and colour actions act on single models, not the whole group.
    /// </summary>
    private bool _viewingGroupedCollection = false;
    private bool _isHost = true;
    private bool _initialized = false;

    /// <summary>The current number of model button being managed.</summary>
    public int ModelButtonsCount
    {
        get { return _modelButtons.Count; }
    }

    /// <summary>
    /// Must run before host changes can reach the buttons, as the panel's host event is only
    /// subscribed here.
    /// </summary>
    public void Initialise()
    {
        _productStructurePanel.OnHostStateChanged += HostStateChanged;
        _initialized = true;
    }

    /// <summary>Changes the overlay's active state.</summary>
    /// <param name="visibility">The visibility state of the overlay.</param>
    public void SetVisibility(bool visibility)
    {
        gameObject.SetActive(visibility);
        // Grouped listing opens at the group overview, so the header is shown as if a group is
        // being viewed; opening a group later keeps it that way.
        if (_currentDisplayType == DisplayType.GroupedListing)
        {
            SetGroupedModelHeaderState(true);
        }

        // Conditionally set control for the colour picker panel
        SetColourPickerControl(visibility);
    }

    /// <summary>Remvoves all the entries from the model listings.</summary>
    public void RemoveAllEntries()
    {
        // Since we are modifying the _modelButtons collection with the RemoveEntry calls,
        // we need to create a new collection to iterate through - don't mind the overhead
        // of a single use list, as no point on the product panel would would have close
        // to enough entries to warrant concern.
        List<CADAssembly> models = new List<CADAssembly>(_modelButtons.Keys);
        foreach (CADAssembly model in models)
        {
            // Both removals are needed per model: buttons go back to the pool and the group list
            // shrinks, recycling the group button once empty.
            RemoveModelEntry(model);
            RemoveModelGroupingEntry(model);
        }
    }

    /// <summary>Shows the model, animation, and annotation information for the assembly.</summary>
    /// <param name="assembly">The entity to show information for.</param>
    public void ShowInfoForAssembly(CADAssembly assembly)
    {
        _productStructurePanel.ShowInfoForAssembly(assembly);
    }

    /// <summary>Displays the contents of the grouped models.</summary>
    /// <param name="assembly">
    /// A sub model belonging to the group of assemblies to display.
    /// </param>
    public void ShowInfoForGroupedModels(CADAssembly assembly)
    {
        // Closing the picker first commits any pending colour to its current target before the
        // visible buttons change.
        HideColorPicker();

        _viewingGroupedCollection = true;
        Guid groupId = assembly.CADFile.Id;

        // Display only the model entries in the group.
        foreach (KeyValuePair<Guid, List<ProductStructurePanelModelButton>> entry in _modelButtonsGroupedByGuid)
        {
            bool displayEntries = (entry.Key == groupId);
            for (int i = 0; i < entry.Value.Count; i++)
            {
                entry.Value[i].gameObject.SetActive(displayEntries);
            }
        }

        _modelListingContainer.SetActive(true);
        _groupedModelListingContainer.SetActive(false);
        _currentViewedModelGrouping = groupId;

        SetGroupedModelHeaderState(true);
    }

    /// <summary>Adds the assembly to the model listings.</summary>
    /// <param name="assembly">The entity to be added.</param>
    public void AddCADAssemblyEntry(CADAssembly assembly)
    {
        // Group order matters: AddModelEntry adds to the per-group button list, which only exists
        // once AddModelGroupingEntry has created the group.
        AddModelGroupingEntry(assembly);
        AddModelEntry(assembly);
    }

    /// <summary>Removes the assembly to the model listings.</summary>
    /// <param name="assembly">The entity to be removed.</param>
    public void RemoveCADAssemblyEntry(CADAssembly assembly)
    {
        RemoveModelEntry(assembly);
        RemoveModelGroupingEntry(assembly);
    }

    #region Event Actions

    /// <summary>Responds to the state of a entity's highlight technique being changed.</summary>
    /// <param name="highlightOn">The active state of the highlight technique.</param>
    /// <param name="assembly">The model node value</param>
    public void HighlightModelStateChanged(bool highlightOn, CADAssembly assembly, bool manualRequest = false)
    {
        // Individual view or an opened group acts on one model; only the group overview fans the
        // change out to every model in the file.
        if (_currentDisplayType == DisplayType.IndividualListing || _viewingGroupedCollection)
        {
            if (highlightOn)
            {
                ActiveOutlineEffects.Add(assembly.TopNode, manualRequest);
            }
            else
            {
                ActiveOutlineEffects.Remove(assembly.TopNode, manualRequest);
            }

            // Only user-driven changes are sent to other clients, so changes applied from the
            // network are not echoed back.
            if (manualRequest)
            {
                ProductStructureManager.Instance.NetworkOutlineStateChange(assembly.TopNode, highlightOn);
            }
            return;
        }

        Guid groupId = assembly.CADFile.Id;
        foreach(KeyValuePair<Guid, List<CADAssembly>> entry in _modelGroupings)
        {
            if (entry.Key != groupId)
            {
                continue;
            }

            for (int i = 0; i < entry.Value.Count; i++)
            {
                if (highlightOn)
                {
                    ActiveOutlineEffects.Add(entry.Value[i].TopNode, manualRequest);
                }
                else
                {
                    ActiveOutlineEffects.Remove(entry.Value[i].TopNode, manualRequest);
                }

                if (manualRequest)
                {
                    ProductStructureManager.Instance.NetworkOutlineStateChange(
                        entry.Value[i].TopNode,
                        highlightOn);
                }
            }
            break;
        }
    }

    /// <summary>Responds to the colour of the entity's highlight colour being changed.</summary>
    /// <param name="assembly">The model assembly reference.</param>
    /// <param name="color">The new colour.</param>
    public void HighlightColourChanged(CADAssembly assembly, Color color)
    {
        // Colour changes here stay local; NetworkColourChanged shares them with the same group
        // rule.
        if ((_currentDisplayType != DisplayType.IndividualListing) && (_viewingGroupedCollection == false))
        {
            Guid groupId = assembly.CADFile.Id;
            foreach (KeyValuePair<Guid, List<CADAssembly>> entry in _modelGroupings)
            {
                if (entry.Key != groupId)
                {
                    continue;
                }

                for (int i = 0; i < entry.Value.Count; i++)
                {
                    entry.Value[i].TopNode.SetOutlineEffectColor(color, true);
                }
                return;
            }
        }
        else
        {
            assembly.TopNode.SetOutlineEffectColor(color, true);
        }
    }

    /// <summary>Responds to the the entity's BT highlight colour being changed and networks the change.</summary>
    /// <param name="assembly">The model assembly reference.</param>
    /// <param name="colour">The new BT highlight colour.</param>
    public void NetworkColourChanged(CADAssembly assembly, Color colour)
    {
        if ((_currentDisplayType != DisplayType.IndividualListing) && (_viewingGroupedCollection == false))
        {
            Guid groupId = assembly.CADFile.Id;
            foreach (KeyValuePair<Guid, List<CADAssembly>> entry in _modelGroupings)
            {
                if (entry.Key != groupId)
                {
                    continue;
                }

                for (int i = 0; i < entry.Value.Count; i++)
                {
                    ProductStructureManager.Instance.NetworkOutlineColourChange(entry.Value[i].TopNode, colour);
                }
                return;
            }
        }
        else
        {
            ProductStructureManager.Instance.NetworkOutlineColourChange(assembly.TopNode, colour);
        }
    }

    /// <summary>
    /// Responds to the state of the 'Group Models' panel being changed.
    /// </summary>
    /// <param name="active">Active state of the panel.</param>
    public void OnGroupModelsChanged(bool active)
    {
        HideColorPicker();

        // Leaving the picker and returning to the overview level; any opened group is closed by
        // this toggle.
        _viewingGroupedCollection = false;
        if (active == true)
        {
            _currentDisplayType = DisplayType.GroupedListing;
            _modelListingContainer.SetActive(false);

            foreach (KeyValuePair<Guid, List<ProductStructurePanelModelButton>> entry in _modelButtonsGroupedByGuid)
            {
                for (int i = 0; i < entry.Value.Count; i++)
                {
                    entry.Value[i].gameObject.SetActive(false);
                }
            }

            _groupedModelListingContainer.SetActive(true);
        }
        else
        {
            // Due to the behaviour of switching between listing styles, we need to ensure track that we are not
            // viewing a collection of models. As the act of reverting from the grouped listing display to
            // individual will show all of the individual models.
            _currentViewedModelGrouping = Guid.Empty;
            _viewingGroupedCollection = false;
            _currentDisplayType = DisplayType.IndividualListing;
            _groupedModelListingContainer.SetActive(false);

            foreach (KeyValuePair<Guid, List<ProductStructurePanelModelButton>> entry in _modelButtonsGroupedByGuid)
            {
                for (int i = 0; i < entry.Value.Count; i++)
                {
                    entry.Value[i].gameObject.SetActive(true);
                }
            }

            _modelListingContainer.SetActive(true);
        }

        SetGroupedModelHeaderState(false);
    }

    /// <summary>Responds to the 'Show Grouped Models' button being pressed.</summary>
    public void OnShowGroupedModelsButtonPressed()
    {
        HideColorPicker();

        _viewingGroupedCollection = false;
        _modelListingContainer.SetActive(false);
        _groupedModelListingContainer.SetActive(true);

        SetGroupedModelHeaderState(false);
    }

    public void ShowColorPicker(ProductStructurePanelModelButton node)
    {
        // Clears the listener bound to the previous target so colour drags only reach the new
        // node.
        _colorPicker.OnValueChanged.RemoveAllListeners();
        _currentColourPickerTarget = node;

        Canvas creatingCanvas = node.GetComponentInParent<Canvas>();

        // Acclimatise to the canvas' camera location and set its position to the cursor location.
        RectTransform canvasRectTransform = creatingCanvas.transform as RectTransform;
        Camera canvasCameraReference = creatingCanvas.worldCamera;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvasRectTransform,
            Input.mousePosition,
            canvasCameraReference,
            out Vector2 parentSpacePosition);

        // Places the picker at the cursor, then moves it left by its own width so it opens beside
        // the pointer rather than under it.
        _colorPickerRect.position = canvasRectTransform.transform.TransformPoint(parentSpacePosition);
        _colorPickerRect.localPosition -= new Vector3(_colorPickerRect.rect.width, 0);

        // The passed colour is marked as initial, so ColorChanged later tells whether the user
        // actually picked something new.
        _colorPicker.SetColorPicker(GetHighlightColor(node.Assembly), true);
        _colorPicker.ShowColorPicker(false);

        _colorPicker.OnValueChanged.AddListener(delegate (Color color)
        {
            node.SetOutlineEffectColor(color);
        });
    }

    public void HideColorPicker()
    {
        _colorPickerRect.gameObject.SetActive(false);

        // The change is confirmed only on close and only if the colour moved, so dragging through
        // colours does not commit each step.
        if (_colorPicker.ColorChanged && _currentColourPickerTarget != null)
        {
            _currentColourPickerTarget.OnConfirmColourChange(_colorPicker.CurrentColor);
        }
        _colorPicker.OnValueChanged.RemoveAllListeners();
        _currentColourPickerTarget = null;
    }

    public bool GetHighlightState(CADAssembly assembly)
    {
        bool stateValue = false;

        // In the group overview a group counts as highlighted only when every model in it is; one
        // unhighlighted model makes the whole group report false.
        if ((_currentDisplayType != DisplayType.IndividualListing) && (_viewingGroupedCollection == false))
        {
            bool allStatesMatch = true;
            Guid groupId = assembly.CADFile.Id;
            foreach(KeyValuePair<Guid, List<CADAssembly>> entry in _modelGroupings)
            {
                if (entry.Key != groupId)
                {
                    continue;
                }

                for (int i = 0; i < entry.Value.Count; i++)
                {
                    if (!entry.Value[i].TopNode.IsHighlighted)
                    {
                        allStatesMatch = false;
                        break;
                    }
                }
                break;
            }
            stateValue = allStatesMatch;
        }
        else
        {
            stateValue = assembly.TopNode.IsHighlighted;
        }
        return stateValue;
    }

    public Color GetHighlightColor(CADAssembly assembly)
    {
        // Cyan is overwritten on every path; the group overview returns the shared colour when all
        // models agree, otherwise white as a mixed value.
        Color colorValue = Color.cyan;

        if ((_currentDisplayType != DisplayType.IndividualListing) && (_viewingGroupedCollection == false))
        {
            bool allStatesMatch = true;
            Color colourValue = Color.white;
            Guid groupId = assembly.CADFile.Id;
            foreach (KeyValuePair<Guid, List<CADAssembly>> entry in _modelGroupings)
            {
                if (entry.Key != groupId)
                {
                    continue;
                }

                for (int i = 0; i < entry.Value.Count; i++)
                {
                    // The first model sets the reference colour; an empty group never reaches here
                    // and so gives white.
                    if (i == 0)
                    {
                        colourValue = entry.Value[i].TopNode.GetOutlineEffectColor(false);
                        continue;
                    }

                    if (entry.Value[i].TopNode.GetOutlineEffectColor(false) != colourValue)
                    {
                        allStatesMatch = false;
                        break;
                    }
                }
                break;
            }

            if (allStatesMatch)
            {
                colorValue = colourValue;
            }
            else
            {
                colorValue = Color.white;
            }
        }
        else
        {
            colorValue = assembly.TopNode.GetOutlineEffectColor(false);
        }
        return colorValue;
    }

    /// <summary>
    /// Responds to a model entry's encapsulation button being pressed.
    /// </summary>
    /// <param name="assembly">
    /// The CAD model reference to begin manipulation mode on.
    /// </param>
    public void ManipulationBoxEncapsulateModel(CADAssembly assembly)
    {
        LayoutBehaviour layoutBehaviour = LayoutBehaviour.Instance;

        // If we aren't in manipulation mode. Enter it.
        if (!layoutBehaviour.ManipulationManager.ManipulationOn)
        {
            layoutBehaviour.ManipulationBoxComponentSelectionMode(true);
        }

        // Find if the assembly is a component instance or a scenery assembly.
        Transform parent = assembly.TopNodeObject.transform.parent;
        // Scenery models have no ComponentInstance parent yet, so one is ensured before
        // manipulation; only non-scenery models pass true as the last argument.
        bool isScenery = parent.GetComponent<SceneryAssembly>();
        ComponentInstance selectedInstance = null;

        if (isScenery)
        {
            selectedInstance = ComponentInstance.EnsureComponentInstance(assembly.TopNodeObject, parent);
        }
        else
        {
            selectedInstance = parent.GetComponent<ComponentInstance>();
        }

        // Ensure toggles are on `Swap' mode.
        InteractionMenuLayoutManager.Instance.SetComponentManipulationModeToggleActive();

        Tuple<string, string> errors = null;
        layoutBehaviour.ManipulationManager.ManipulateSpecifiedModel(
            selectedInstance,
            selectedInstance,
            out errors,
            !isScenery);

        // Errors are set only when manipulation fails, and are then shown as a title and message
        // pair.
        if (errors != null)
        {
            // Grab any errors if the manipulation fails.
            _errorPanelVM.ShowError(errors.Item1, errors.Item2, true);
        }
    }

    /// <summary>
    /// Responds to the state of the host for the session.
    /// </summary>
    /// <param name="isHost">Active state of the host for the session.</param>
    public void HostStateChanged(bool isHost)
    {
        _isHost = isHost;
        foreach (KeyValuePair<CADAssembly, ProductStructurePanelModelButton> entry in _modelButtons)
        {
            entry.Value.HostStateChanged(isHost);
        }

        foreach (KeyValuePair<Guid, ProductStructurePanelModelGroupButton> entry in _modelGroupingEntries)
        {
            entry.Value.HostStateChanged(isHost);
        }
    }

    #endregion

    /// <summary>
    /// Creates the groupings for the assemblies by their source file.
    /// </summary>
    /// <param name="assembly">
    /// A part of the grouping to be inserted.
    /// </param>
    private void AddModelGroupingEntry(CADAssembly assembly)
    {
        Guid groupId = assembly.CADFile.Id;
        bool createGroup = !_modelGroupings.ContainsKey(groupId);
        if (createGroup)
        {
            _modelGroupings.Add(groupId, new List<CADAssembly>());
            _modelButtonsGroupedByGuid.Add(groupId, new List<ProductStructurePanelModelButton>());
        }

        _modelGroupings[groupId].Add(assembly);

        // A fresh button is given the group list in InitialiseButton, so only reused or existing
        // buttons need UpdateButton.
        bool alreadyInitialised = true;
        ProductStructurePanelModelGroupButton newEntry = null;
        if (createGroup)
        {
            if (_inactiveGroupingEntries.Count != 0)
            {
                newEntry = _inactiveGroupingEntries[0];
                _inactiveGroupingEntries.RemoveAt(0);

                newEntry.transform.SetAsLastSibling();
                newEntry.gameObject.SetActive(true);
            }
            else
            {
                newEntry = Instantiate(_groupedModelButtonPrefab, _groupedModelEntriesContainer);
                newEntry.InitialiseButton(this, _modelGroupings[groupId]);
                alreadyInitialised = false;
            }
            _modelGroupingEntries.Add(groupId, newEntry);
            // New or reused group buttons take the current host state, as they may have missed
            // changes while hidden.
            newEntry.HostStateChanged(_isHost);
        }
        else
        {
            newEntry = _modelGroupingEntries[groupId];
        }

        if (alreadyInitialised)
        {
            newEntry.UpdateButton(_modelGroupings[groupId]);
        }
    }

    /// <summary>
    /// Performs the tasks to remove an entity from the grouped model listings.
    /// </summary>
    /// <param name="assembly">The assembly associated with a model.</param>
    private void RemoveModelGroupingEntry(CADAssembly assembly)
    {
        Guid groupId = assembly.CADFile.Id;
        // Assumes the assembly was added before; an unknown file id throws here.
        _modelGroupings[groupId].Remove(assembly);
        if (_modelGroupings[groupId].Count == 0)
        {
            _modelGroupings.Remove(groupId);
            _modelButtonsGroupedByGuid.Remove(groupId);
            ProductStructurePanelModelGroupButton entry = _modelGroupingEntries[groupId];
            entry.gameObject.SetActive(false);
            _inactiveGroupingEntries.Add(entry);
            _modelGroupingEntries.Remove(groupId);
            return;
        }
        _modelGroupingEntries[groupId].UpdateButton(_modelGroupings[groupId]);
    }

    /// <summary>
    /// Performs the tasks to include an entity to the
    /// individual model listings.
    /// </summary>
    /// <param name="assembly">The assembly associated with a model.</param>
    private void AddModelEntry(CADAssembly assembly)
    {
        ProductStructurePanelModelButton newButton = null;

        if (_inactiveModelEntries.Count != 0)
        {
            newButton = _inactiveModelEntries[0];
            _inactiveModelEntries.RemoveAt(0);

            newButton.transform.SetAsLastSibling();
            newButton.gameObject.SetActive(true);
            // A reused button is rebound to the new assembly, while a new one is set up by
            // InitialiseButton.
            newButton.UpdateButton(assembly);
        }
        else
        {
            newButton = Instantiate(_modelButtonPrefab, _modelEntriesContainer);
            newButton.InitialiseButton(this, assembly);
        }

        _modelButtons.Add(assembly, newButton);
        newButton.HostStateChanged(_isHost);
        Guid groupId = assembly.CADFile.Id;
        _modelButtonsGroupedByGuid[groupId].Add(newButton);

        // Buttons added while the overview or another group is shown start hidden to match the
        // current view.
        if (_currentDisplayType == DisplayType.GroupedListing && _currentViewedModelGrouping != groupId)
        {
            newButton.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Performs the tasks to remove an entity from the
    /// individual model listings.
    /// </summary>
    /// <param name="assembly">The assembly associated with a model.</param>
    private void RemoveModelEntry(CADAssembly assembly)
    {
        ProductStructurePanelModelButton targetEntry = null;
        if (_modelButtons.ContainsKey(assembly))
        {
            targetEntry = _modelButtons[assembly];
            targetEntry.gameObject.SetActive(false);
            _inactiveModelEntries.Add(targetEntry);
            _modelButtons.Remove(assembly);
            _modelButtonsGroupedByGuid[assembly.CADFile.Id].Remove(targetEntry);
        }
    }

    /// <summary>
    /// Manages the visible state of the models listing header elements.
    /// </summary>
    /// <param name="state">Whether a group's individual models are being viewed.</param>
    private void SetGroupedModelHeaderState(bool state)
    {
        _backToGroupedModelListingButton.SetActive(state);

        // In grouped display the two header texts swap with the state; individual display always
        // shows the model listing header.
        if (_currentDisplayType == DisplayType.GroupedListing)
        {
            _headerTextModelListing.SetActive(state);
            _headerTextGroupedModelListing.SetActive(!state);
        }
        else
        {
            _headerTextModelListing.SetActive(true);
            _headerTextGroupedModelListing.SetActive(false);
        }
    }

    /// <summary>
    /// Sets the control for the color picker window in terms of if it stays active
    /// when the pointer exits it.
    /// </summary>
    /// <param name="inControl">
    /// Determines if the color picker window is permanently active when in view.
    /// </param>
    private void SetColourPickerControl(bool inControl)
    {
        if (inControl)
        {
            MonitorPointerExit lockMousePanelControl = _colorPickerRect.gameObject.GetComponent<MonitorPointerExit>();
            if (lockMousePanelControl == null)
            {
                lockMousePanelControl = _colorPickerRect.gameObject.AddComponent<MonitorPointerExit>();
            }

            // Reassigning on every show replaces any earlier action rather than stacking it.
            lockMousePanelControl.AssignPointerExitAction(HideColorPicker);
        }
    }

    /// <summary>The display state of the product panel.</summary>
    private enum DisplayType
    {
        GroupedListing,
        IndividualListing
    }
}
