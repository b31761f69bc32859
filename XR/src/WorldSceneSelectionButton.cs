/*
 * Drives one entry in a list of world scenes. SetLinkedWorldScene must be called first: it stores
 * the scene definition and the view model, then fills the thumbnail and text fields from the
 * definition. A press hands the stored scene back to that view model to load. UpdateSelectedState
 * shows the outline only when the given scene is the linked one, so calling it on every button
 * highlights at most the matching entries.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using XR.External;
using XR.Utility;

/// <summary>
/// Button for selecting a specific World Scene.
/// </summary>
public class WorldSceneSelectionButton : MonoBehaviour
{
    /// <summary>
    /// Active only while this button's linked scene equals the scene passed to UpdateSelectedState.
    /// </summary>
    [SerializeField]
    private GameObject _selectedOutline = null;

    [Header("Image Elements")]
    [SerializeField]
    private Image _thumbnailImage = null;
    [SerializeField]
    private AspectRatioFitter _thumbnailAspectFitter = null;
    [SerializeField]
    private Sprite _defaultThumbnail = null;

    [Header("Text Elements")]
    [SerializeField]
    private TextMeshProUGUI _nameText = null;
    [SerializeField]
    private TextMeshProUGUI _sizeOnDiskText = null;
    [SerializeField]
    private TextMeshProUGUI _locationText = null;
    [SerializeField]
    private TextMeshProUGUI _dimensionsText = null;
    [SerializeField]
    private TextMeshProUGUI _sizeText = null;

    private WorldSceneDefinition _linkedWorldScene;
    private WorldSceneViewModel _worldSceneVM;

    /// <summary>
    /// Sets the linked world scene.
    /// </summary>
    public void SetLinkedWorldScene(WorldSceneDefinition worldScene, WorldSceneViewModel worldSceneVM)
    {
        _linkedWorldScene = worldScene;
        _worldSceneVM = worldSceneVM;

        // Scenes without an image fall back to the serialized default thumbnail, so the sprite
        // read on the next lines is never the scene's missing image.
        _thumbnailImage.sprite = worldScene.HasImage ? worldScene.ImageSprite : _defaultThumbnail;
        _thumbnailAspectFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
        // EnvelopeParent with the sprite's own width/height ratio makes the image cover the parent
        // and crop the overflow; for example, a 1920×1080 sprite gives about 1.78.
        _thumbnailAspectFitter.aspectRatio = _thumbnailImage.sprite.rect.width / _thumbnailImage.sprite.rect.height;

        _nameText.text = worldScene.GetDisplayName();
        _sizeOnDiskText.text = worldScene.FileSize.ToSizeString();
        _locationText.text = worldScene.GetLocationTypeString();

        if (worldScene.MetaData != null)
        {
            _dimensionsText.text = worldScene.MetaData.DimensionsVector.ToDisplayString(2);
            // A zero dimensions vector is treated as having no dimensions to show, so the line is
            // hidden.
            _dimensionsText.gameObject.SetActive(worldScene.MetaData.DimensionsVector != Vector3.zero);
            _sizeText.text = worldScene.MetaData.Size;
        }
        else
        {
            // Without metadata there are no dimensions or size to show, so both lines are hidden.
            _dimensionsText.gameObject.SetActive(false);
            _sizeText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Called when the button is pressed.
    /// </summary>
    public void OnButtonPressed()
    {
        Debug.LogWarning("World Scene selected: " + _linkedWorldScene.Name);
        // The view model's LoadWorldScene ignores the request while a load is running, when this
        // scene is already the loaded one, or when the scene is no longer in the manager's list.
        _worldSceneVM.SetCurrentWorldScene(_linkedWorldScene);
    }

    /// <summary>
    /// Updates the selected state using the given scene definition.
    /// </summary>
    public void UpdateSelectedState(WorldSceneDefinition worldScene)
    {
        // A null on either side clears the outline, so passing null deselects every button.
        _selectedOutline.SetActive(_linkedWorldScene != null && worldScene != null && worldScene == _linkedWorldScene);
    }
}
