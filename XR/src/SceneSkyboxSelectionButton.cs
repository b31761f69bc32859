/*
 * A button for one skybox definition. SetLinkedSkybox binds the skybox and the view model and
 * shows its thumbnail and name, and pressing the button sets it as the current skybox.
 * UpdateSelectedState shows the outline only when the given skybox is the same non-null
 * definition.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SceneSkyboxSelectionButton : MonoBehaviour
{
    [SerializeField] private GameObject _selectedOutline;
    [SerializeField] private Image _skyboxThumbnail;
    [SerializeField] private TextMeshProUGUI _nameText;

    private SceneSkyboxDefinition _linkedSkybox;
    private WorldSceneViewModel _worldSceneVM;

    public void SetLinkedSkybox(SceneSkyboxDefinition skybox, WorldSceneViewModel worldSceneVM)
    {
        _linkedSkybox = skybox;
        _worldSceneVM = worldSceneVM;

        _skyboxThumbnail.sprite = skybox.Thumbnail;
        _nameText.text = skybox.Name;
    }

    public void OnButtonPressed()
    {
        _worldSceneVM.SetCurrentSceneSkybox(_linkedSkybox);
    }

    public void UpdateSelectedState(SceneSkyboxDefinition currentSkybox)
    {
        _selectedOutline.SetActive(_linkedSkybox != null && currentSkybox != null && currentSkybox == _linkedSkybox);
    }
}
