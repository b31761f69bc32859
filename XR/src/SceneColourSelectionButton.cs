/*
 * Shows one scene colour definition as a selectable button. SetLinkedColours stores the definition
 * and the view model, paints the example images and swatches with its base and grid colours, and
 * shows the edit button only for custom definitions. Pressing the button makes the definition the
 * view model's current scene colours. The edit button hands the definition to the panel singleton
 * for editing, and UpdateSelectedState toggles the outline.
 */
using UnityEngine;
using UnityEngine.UI;

public class SceneColourSelectionButton : MonoBehaviour
{
    // Calculated colours shout be shown in these sprite swatches
    [SerializeField] private GameObject _selectedOutline;
    [SerializeField] private Button _editColoursButton; // Activated based on whether the definition is 'Custom', or a built-in

    [Header("Example Images")]
    [SerializeField] private Image _baseExampleImage;
    [SerializeField] private Image _gridExampleImage;

    [Header("Colour Swatches")]
    [SerializeField] private Image _baseColourSwatch;
    [SerializeField] private Image _gridColourSwatch;

    private SceneColoursDefinition _linkedColours;
    private WorldSceneViewModel _worldSceneVM;

    public void SetLinkedColours(SceneColoursDefinition colours, WorldSceneViewModel worldSceneVM)
    {
        _linkedColours = colours;
        _worldSceneVM = worldSceneVM;

        _baseExampleImage.color = colours.BaseColor;
        _gridExampleImage.color = colours.GridColor;

        _baseColourSwatch.color = colours.BaseColor;
        _gridColourSwatch.color = colours.GridColor;

        _editColoursButton.gameObject.SetActive(colours.IsCustom);
    }

    public void OnButtonPressed()
    {
        _worldSceneVM.SetCurrentSceneColours(_linkedColours, false);
    }

    public void OnEditColoursButtonPressed()
    {
        SceneSelectionPanel.Instance.EditColourDefinition(_linkedColours);
    }

    public void UpdateSelectedState(SceneColoursDefinition currentColours)
    {
        // The outline shows only when both sides are non-null and are the same definition object,
        // so a null current selection clears every outline.
        _selectedOutline.SetActive(_linkedColours != null && currentColours != null && currentColours == _linkedColours);
    }
}
