/*
 * Sets up one clickable thumbnail for a model, animated model, media item, point cloud, shape or
 * tool. An Initialise overload fills the image sprite and the tooltip, then adds a click listener
 * that later creates the matching item through its manager singleton. ThumbnailType and CADFile
 * record what the button stands for, and ThumbnailLoaded is cleared at the start of setup.
 * CheckPointCloudThumbInteractability relies on the manager cached by the index-based Initialise
 * to disable a point-cloud thumbnail whose file is already loaded.
 */
using UnityEngine;
using UnityEngine.UI;

using Solrelia.InteractionMenu;

using XR.External;

namespace Tallafen.Guides.UI {
    public class Thumbnail : MonoBehaviour {
        /// <summary>
        /// Shape and Tool are set only by their own Initialise overloads; every other value comes
        /// from the index-based one.
        /// </summary>
        public enum Type {
            Model,
            Animated,
            Media,
            Shape,
            Tool,
            PointCloud
        }

        [SerializeField]
        private Button _button;
        [SerializeField]
        private Image _image;
        [SerializeField]
        private InteractionMenuButton _interactionMenuButton;
        [SerializeField]
        private Sprite _pointCloudSprite;

        private GuidesManager _guidesManager;
        private GuideMediaManager _mediaManager;

        public Type ThumbnailType { get; private set; }
        /// <summary>
        /// Assigned only for Model, Animated and PointCloud, so Media, Shape and Tool thumbnails
        /// leave it at its previous value.
        /// </summary>
        public CADFile CADFile { get; private set; }
        /// <summary>
        /// Cleared by every Initialise overload, but set back to true only by the index-based and
        /// tool overloads.
        /// </summary>
        public bool ThumbnailLoaded { get; private set; }

        /// <summary>
        /// index selects an entry in the data manager's model or media lists, or in the point cloud
        /// manager's file list. A type the switch does not handle, such as Shape or Tool, leaves
        /// the sprite null and the tooltip empty but is still marked loaded.
        /// </summary>
        public void Initialise(Type type, int index) {
            ThumbnailLoaded = false;
            ThumbnailType = type;
            _guidesManager = GuidesManager.Instance;
            _mediaManager = GuideMediaManager.Instance;

            string tooltip = "";
            Sprite sprite = null;

            switch (type) {
                case (Type.Model):
                    CADFile = _guidesManager.DataManager.GetModelCAD(index);
                    sprite = _guidesManager.DataManager.GetModelThumbnail(index);
                    tooltip = _guidesManager.DataManager.GetModelName(index);
                    _button.onClick.AddListener(() => LoadModel(index));
                    break;
                case (Type.Animated):
                    CADFile = _guidesManager.DataManager.GetModelCAD(index);
                    sprite = _guidesManager.DataManager.GetModelThumbnail(index);
                    tooltip = _guidesManager.DataManager.GetModelName(index);
                    _button.onClick.AddListener(() => LoadAnimatedModel(index));
                    break;
                case (Type.Media):
                    sprite = _mediaManager.GetMediaImageData(index);
                    tooltip = _guidesManager.DataManager.GetMediaName(index);
                    // The lambda captures tooltip, so the media name is passed along with the
                    // index on each click.
                    _button.onClick.AddListener(() => LoadMedia(index, tooltip));
                    break;
                case (Type.PointCloud):
                    CADFile = Solrelia.PointClouds.PointCloudManager.Instance.PointCloudFiles[index];
                    sprite = _pointCloudSprite;
                    tooltip = CADFile.Name;
                    // A point cloud is not loaded on click; the click opens the overlay panel
                    // instead.
                    _button.onClick.AddListener(() => ShowPointCloudOverlayPanel());
                    break;
            }

            _image.sprite = sprite;
            _interactionMenuButton.SetTextElements(null, tooltip, null);

            ThumbnailLoaded = true;
        }

        public void Initialise(Shape shape) {
            ThumbnailLoaded = false;
            ThumbnailType = Type.Shape;

            _image.sprite = shape.Sprite;

            _interactionMenuButton.SetTextElements(null, shape.Name, null);
            _button.onClick.AddListener(() => LoadNewShape(shape));
        }

        public void Initialise(ActivatorType activator) {
            ThumbnailLoaded = false;
            ThumbnailType = Type.Tool;

            _image.sprite = Toolbox.Instance.ToolSprite(activator);

            _interactionMenuButton.SetTextElements(null, activator.ToString(), null);
            _button.onClick.AddListener(() => ToolButtonPressed(activator));
            ThumbnailLoaded = true;
        }

        /// <summary>
        /// Needs _guidesManager from the index-based Initialise; thumbnails of any other type are
        /// left untouched.
        /// </summary>
        public void CheckPointCloudThumbInteractability() {
            if (ThumbnailType == Type.PointCloud)
                _button.interactable = !_guidesManager.DataManager.PointCloudAlreadyLoaded(CADFile.Id);
        }

        private void LoadModel(int index) {
            // Passes -1 as given, and passes the inverse of the media panel's assembly toggle as
            // the last argument.
            GuideModelsManager.Instance.LoadModel(index, -1, !MediaPanel.Instance.AssemblyToggle.isOn);
        }

        private void LoadAnimatedModel(int index) {
            GuideModelsManager.Instance.LoadAnimatedModel(index, -1);
        }

        private async void LoadMedia(int index, string name) {
            await _mediaManager.CreateNewMediaItem(index);
        }

        private void LoadNewShape(Shape shape) {
            ShapesManager.Instance.LoadNewShape(shape);
        }

        private void ShowPointCloudOverlayPanel() {
            // The read manager receives the cache directory joined with the file name, plus the
            // file itself, before the overlay panel opens. This way the panel works on this
            // thumbnail's point cloud.
            Solrelia.PointClouds.PointCloudManager.Instance.PointCloudReadManager.PTSPath = System.IO.Path.Combine(XR.General.Managers.Get<FileCacheManager>().CachePath, CADFile.Name);
            Solrelia.PointClouds.PointCloudManager.Instance.PointCloudReadManager.PTSFileContainer = CADFile;
            Solrelia.PointClouds.PointCloudUI.Instance.SetPointCloudOverlayPanelActive(true);
        }

        private void ToolButtonPressed(ActivatorType activatorType) {
            Toolbox.Instance.CreateNewToolActivator(activatorType);
        }
    }
}
