using System;
using System.Threading.Tasks;
using Tallafen.Guides.AutoPlayback;
using UnityEngine;
using UnityEngine.UI;
using Tallafen.ProductionLayout;

namespace Tallafen.Guides
{
    /// <summary>
    /// A media object placed in a guide, backed by either an image panel or a video panel that
    /// becomes its active transform once created.
    /// </summary>
    public class GuidesMediaItem : GuidesObject
    {
        // Sprite representing this media
        public Sprite Image { get; private set; }

        // A rect of the media's dimensions
        public RectTransform MediaRect { get; private set; }

        /// <summary>
        /// Set only for image media; video media leaves this false.
        /// </summary>
        public bool IsImage { get; private set; }

        // Reference to the media manager for media resources
        private GuideMediaManager _mediaManager;

        // The autoplayback thumbnail for this media
        private AutoPlaybackMediaThumbnail _autoPlaybackThumbnail;
        
        // The panel for viewing a large video
        private GuidesVideoPanel _videoPanel;

        // The panel for viewing a large image
        private GuidesImagePanel _imagePanel;

        public override void SetActiveState(bool active)
        {
            ActiveTransform.gameObject.SetActive(active);
            IsCurrentlyActive = active;
        }

        /// <summary>
        /// Outside author mode nothing is written, so changes made while viewing a guide are not
        /// stored on the step.
        /// </summary>
        public override void SaveData(Guid stepId)
        {
            if (_guidesManager.IsAuthorMode)
            {
                DataManager.SaveGuideObjectDataOnStep(this, stepId, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        public override void LoadAStep(Guid stepId)
        {
            // The active state is restored before the transform, so the panel object is enabled or
            // disabled first.
            SetActiveState(DataManager.GetActiveState(this, stepId));
            ActiveTransform.position = DataManager.GetPosition(this, stepId);
            // Data saved before scale was stored reads back as zero scale, which would make the
            // panel invisible; the check below maps that to unit scale.
            ActiveTransform.localScale = DataManager.GetScale(this, stepId);

            // Handle previous version without scale
            if (ActiveTransform.localScale == Vector3.zero)
            {
                ActiveTransform.localScale = Vector3.one;
            }

            // If in autoplayback mode, handle the thumbnail state
            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
            {
                // The thumbnail exists only off VR, and this call is reached only in autoplayback
                // mode.
                _autoPlaybackThumbnail.SetThumbnailActiveState(DataManager.GetActiveState(this, stepId));
            }
        }

        public override void UnloadAStep(Guid stepId)
        {
            // Saving happens before deactivating, so the step keeps the position the object had
            // while it was on screen.
            SaveData(stepId);

            if (_autoPlaybackThumbnail)
            {
                _autoPlaybackThumbnail.SetThumbnailActiveState(false);
            }
            
            SetActiveState(false);
        }

        /// <summary>
        /// Rebuilds a media object from stored data; the panel starts hidden until a step that
        /// shows it is loaded.
        /// </summary>
        public async Task InitialiseFromData(int mediaIndex, int instanceIndex)
        {
            ObjectType = GuideObjectType.MediaItem;

            // Pair with the corresponding media data
            DataManager.PairWithData(this, mediaIndex, instanceIndex);

            Name = DataManager.GetName(this);

            // Monitor step changes for this object
            _stepTracker.StartMonitoring(this);

            // PHOTO
            if (DataManager.MediaIsImage(this))
            {
                IsImage = true;
                // Stored images use the shared image icon as thumbnail, whereas new images use
                // their own sprite.
                Thumbnail = _mediaManager.ImageSprite;
                Image = _mediaManager.GetMediaImageData(this);

                // Determine if this image is large or small to determine what size panel to use
                bool isLarge = Image.rect.width > 500f;

                // A width over 500 pixels picks the large panel; for example a 640-wide image is
                // large and a 500-wide one is small.
                await CreateImagePanel(Image, isLarge, false);
            }

                // VIDEO
            else if (DataManager.MediaIsVideo(this))
            {
                Thumbnail = _mediaManager.VideoSprite;
                await CreateVideoPanel(false);
            }

            else
            {
                // Unknown media types leave no panel, so ActiveTransform and MediaRect stay unset
                // for this object.
                Debug.LogErrorFormat("Failed to load media: {0}. Unrecognised media type.", DataManager.GetMediaName(this));
            }
        }

        /// <summary>
        /// Creates a new media object and writes its starting transform into every existing step.
        /// </summary>
        public async Task InitialiseAsNew(int mediaIndex)
        {
            ObjectType = GuideObjectType.MediaItem;

            DataManager.CreateNewMediaData(this, mediaIndex);

            Name = DataManager.GetName(this);
            
            _stepTracker.StartMonitoring(this);

            if (DataManager.MediaIsImage(this))
            {
                IsImage = true;
                Image = _mediaManager.GetMediaImageData(this);
                Thumbnail = Image;

                // Determine if the images in this selection are large or small to determine the size of panel
                bool isLarge = Image.rect.width > 500f;

                await CreateImagePanel(Image, isLarge, true);
            }

            else if (DataManager.MediaIsVideo(this))
            {
                Thumbnail = _mediaManager.VideoSprite;
                await CreateVideoPanel(true);
            }

            else
            {
                Debug.LogErrorFormat("Failed to load media: {0}. Unrecognised media type.", DataManager.GetMediaName(this));
            }

            // On earlier steps the new object is stored at its current place but hidden, so it
            // appears only from the current step on.
            foreach (Guid step in _stepTracker.PreviousSteps)
            {
                DataManager.SaveGuideObjectDataOnStep(this, step, ActiveTransform.position, ActiveTransform.eulerAngles);
                SetVisibilityStateOnStep(false, step);
            }

            // Later steps get the same transform but keep their visibility state untouched here.
            foreach (Guid step in _stepTracker.FutureSteps)
            {
                DataManager.SaveGuideObjectDataOnStep(this, step, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
        }

        // Handles making the media object large on the screen
        public void Maximise()
        {
            if (_imagePanel)
            {
                _imagePanel.Maximise();
            }
            else if (_videoPanel)
            {
                _videoPanel.Maximise();
            }
        }

        // Creates an image panel and sets it as this object's active transform
        private async Task CreateImagePanel(Sprite sprite, bool isLarge, bool isNew)
        {
            // If the image is large use the large panel, else use the small panel
            if (isLarge)
            {
                // The panel is parented to this object, so destroying this object also destroys
                // the panel.
                GameObject g = Instantiate(_mediaManager.LargeImagePanelPrefab, transform);
                _imagePanel = g.GetComponent<GuidesImagePanel>();
            }
            else
            {
                GameObject g = Instantiate(_mediaManager.SmallImagePanelPrefab, transform);
                _imagePanel = g.GetComponent<GuidesImagePanel>();
            }

            _imagePanel.transform.localPosition = Vector3.zero;

            // Initialisation is awaited before the panel becomes the active transform, so later
            // calls see a ready panel.
            await _imagePanel.Initialise(sprite, this, isLarge);

            SetActiveTransform(_imagePanel.transform);

            MediaRect = ActiveTransform.GetComponent<RectTransform>();

            // If starting from data, deactivate the shape. Else, move the new object in front of the camera
            if (!isNew)
            {
                SetActiveState(false);
            }
            else
            {
                Transform camTransform = Camera.main.transform;
                // A new panel is placed one unit in front of the camera and half a unit above its
                // forward line.
                ActiveTransform.position = camTransform.position + camTransform.forward + (camTransform.up * 0.5f);
                SetActiveState(true);
            }

            // Autoplayback thumbnails are created only on non-VR platforms; elsewhere the field
            // stays null.
            if (!PlatformHandler.IsVR)
            {
                _autoPlaybackThumbnail = Instantiate(_mediaManager.AutoPlaybackMediaThumbnailPrefab, _mediaManager.AutoPlaybackThumbnailContainer);
                _autoPlaybackThumbnail.InitialiseThumbnail(this);
            }
        }
        
        // Creates a video panel and sets it as this object's active transform
        private async Task CreateVideoPanel(bool isNew)
        {
            // Same set-up as the image panel, but there is a single video prefab with no size
            // choice.
            GameObject go = Instantiate(_mediaManager.VideoPanelPrefab, transform);
            _videoPanel = go.GetComponent<GuidesVideoPanel>();
            _videoPanel.transform.localPosition = Vector3.zero;

            await _videoPanel.Initialise(this);

            SetActiveTransform(_videoPanel.transform);

            MediaRect = ActiveTransform.GetComponent<RectTransform>();

            // If starting from data, deactivate the shape. Else, move the new object in front of the camera
            if (!isNew)
            {
                SetActiveState(false);
            }
            else
            {
                Transform camTransform = Camera.main.transform;
                ActiveTransform.position = camTransform.position + camTransform.forward + (camTransform.up * 0.5f);
                SetActiveState(true);
            }

            if (!PlatformHandler.IsVR)
            {
                _autoPlaybackThumbnail = Instantiate(_mediaManager.AutoPlaybackMediaThumbnailPrefab, _mediaManager.AutoPlaybackThumbnailContainer);
                _autoPlaybackThumbnail.InitialiseThumbnail(this);
            }
        }

        private void Awake()
        {
            _mediaManager = GuideMediaManager.Instance;
        }

        private void OnDestroy()
        {
            _stepTracker.StopMonitoring(this);
        }
    }
}
