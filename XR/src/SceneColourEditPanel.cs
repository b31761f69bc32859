/*
 * Edits a scene colour pair through two colour pickers on a scratch copy, so the original
 * definition changes only when changes are applied. Editing starts with
 * EditPreExistingColoursDefinition or CreateNewColoursDefinition, each of which runs the one-time
 * setup that hooks up the pickers. Picker changes update the copy and the preview images. The
 * apply, discard and delete buttons report to the colours manager where needed and always hand
 * control back to the selection panel.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Handles the UI and associated behaviour of the SceneColourEditPanel Game Object.
/// </summary>
public class SceneColourEditPanel : MonoBehaviour
{
    [Header("Colour Creation Elements")]
    [SerializeField] private Image _gridColorPreviewImage;
    [SerializeField] private Image _baseColorPreviewImage;
    [SerializeField] private ColorPicker _gridColorPicker;
    [SerializeField] private ColorPicker _baseColorPicker;

    private SceneColoursDefinition _currentColoursDef;
    private SceneColoursDefinition _modifiedColoursDef;
    private bool _hasInitialised;
    private SceneColoursManager _sceneColoursManager;
    private SceneSelectionPanel _sceneSelectionPanel;

    /// <summary>
    /// None until an edit starts; applying in this mode changes nothing but still closes the panel.
    /// </summary>
    private EditingMode _currentEditMode = EditingMode.None;

    private enum EditingMode { EditPreExisting, CreatingNew, None }

    /// <summary>
    /// Called from the edit entry points, not Awake, so the picker listeners exist only once the
    /// first edit begins.
    /// </summary>
    private void Initialise()
    {
        if (!_hasInitialised)
        {
            _sceneSelectionPanel = SceneSelectionPanel.Instance;
            _sceneColoursManager = SceneColoursManager.Instance;

            _gridColorPicker.onValueChanged.AddListener(OnGridColorPickerValueChanged);
            _baseColorPicker.onValueChanged.AddListener(OnBaseColorPickerValueChanged);

            _hasInitialised = true;
        }
    }

    /// <summary>
    /// Sets up the edit panel with the desired colour definition. Note, there 
    /// is a seperation of the provided colour definition and the modified colour 
    /// definition to allow users to modify colours before confirming the change 
    /// and committing to the permanent version.
    /// </summary>
    public void EditPreExistingColoursDefinition(SceneColoursDefinition coloursDef)
    {
        Initialise();
        _currentEditMode = EditingMode.EditPreExisting;
        _currentColoursDef = coloursDef;
        // Scratch copy with the same colours; picker changes go here, and the passed definition
        // stays unchanged until apply.
        _modifiedColoursDef = new SceneColoursDefinition(coloursDef.BaseColor, coloursDef.GridColor, true);
        SetColourPickersFromColourDef();
        UpdatePreviewImageElements();
    }

    public void CreateNewColoursDefinition()
    {
        Initialise();
        _currentEditMode = EditingMode.CreatingNew;
        // A new definition starts with a black base and a white grid.
        _modifiedColoursDef = new SceneColoursDefinition(Color.black, Color.white, true);
        SetColourPickersFromColourDef();
        UpdatePreviewImageElements();
    }

    public void OnDiscardChangesButtonPressed()
    {
        _sceneSelectionPanel.OnColourEditPanelEditsComplete();
    }

    public void OnApplyChangesButtonPressed()
    {
        SceneColoursDefinition coloursToUse;

        switch (_currentEditMode)
        {
            case EditingMode.EditPreExisting:
                // Copies the colours into the original object before notifying the manager, so
                // every holder of that same instance sees the change.
                _currentColoursDef.BaseColor = _modifiedColoursDef.BaseColor;
                _currentColoursDef.GridColor = _modifiedColoursDef.GridColor;
                _sceneColoursManager.NotifySceneColourEdited(_currentColoursDef);
                _sceneColoursManager.NotifyAvailableSceneColoursChanged();
                break;
            case EditingMode.CreatingNew:
                // Stores a fresh definition with the scratch colours, not the scratch object
                // itself.
                coloursToUse = new SceneColoursDefinition(_modifiedColoursDef.BaseColor, _modifiedColoursDef.GridColor, true);
                _sceneColoursManager.AddNewColoursDefinition(coloursToUse);
                break;
        }

        _sceneSelectionPanel.OnColourEditPanelEditsComplete();
    }

    public void OnDeleteColourDefinitionButtonPressed()
    {
        // Deletes the definition held in _currentColoursDef, which only
        // EditPreExistingColoursDefinition sets.
        _sceneColoursManager.DeleteColoursDefinition(_currentColoursDef);
        _sceneSelectionPanel.OnColourEditPanelEditsComplete();
    }

    public void OnGridColorPickerValueChanged(Color newGridColor)
    {
        // Ignores picker events that arrive before an edit has created the scratch copy.
        if (_modifiedColoursDef != null)
        {
            _modifiedColoursDef.GridColor = newGridColor;
            UpdatePreviewImageElements();
        }
    }

    public void OnBaseColorPickerValueChanged(Color newBaseColor)
    {
        if (_modifiedColoursDef != null)
        {
            _modifiedColoursDef.BaseColor = newBaseColor;
            UpdatePreviewImageElements();
        }
    }

    private void SetColourPickersFromColourDef()
    {
        _gridColorPicker.CurrentColor = _modifiedColoursDef.GridColor;
        _baseColorPicker.CurrentColor = _modifiedColoursDef.BaseColor;
    }

    private void UpdatePreviewImageElements()
    {
        _gridColorPreviewImage.color = _modifiedColoursDef.GridColor;
        _baseColorPreviewImage.color = _modifiedColoursDef.BaseColor;
    }
}
