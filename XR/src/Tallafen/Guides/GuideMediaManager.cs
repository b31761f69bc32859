/*
 * Creates, caches and removes the media items of a guide and turns cached media files into
 * sprites. In Awake it downloads a list file and parses its GuideMedia entries into MediaList,
 * blocking until the download has finished. LoadGuideMedia walks every media entry and each of its
 * instances in order and awaits CreateMediaItemFromData for each one, so items are built one at a
 * time. Each item becomes a child of the media holder, is initialised and is then registered with
 * GuideModelsManager. The prefabs, sprites and transforms set in the inspector are exposed
 * read-only to other guide classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.UI;
using Tallafen.ProductionLayout;
using UnityEngine;
using XR.External;
using XR.General;

namespace Tallafen.Guides
{
    public enum MediaViewerConfig
    {
        ImageLarge,
        ImageSmall,
        Video
    }

    public class GuideMediaManager : MonoBehaviour
    {
        [SerializeField] private GuidesManager _guidesManager;
        [SerializeField] private Transform _mediaHolder;
        [Header("Prefabs"), SerializeField] private GameObject _largeImagePanelPrefab;
        [SerializeField] private GameObject _smallImagePanelPrefab;
        [SerializeField] private GameObject _videoPanelPrefab;
        [SerializeField] private AutoPlaybackMediaThumbnail _autoPlaybackMediaThumbnailPrefab;
        [Header("Thumbnails"), SerializeField] private Sprite _imageSprite;
        [SerializeField] private Sprite _videoSprite;
        [SerializeField] private Sprite _pointCloudSprite;
        [Header("MediaViewer"), SerializeField] private Transform _autoPlaybackThumbnailContainer;
        [SerializeField] private Transform _mediaViewerTransform;

        private GuidesMediaItem _lastMediaItemLoaded;
        private const string MEDIA_LIST_FILE = "mediaFiles.dat";

        public static GuideMediaManager Instance { get; private set; }
        public AutoPlaybackMediaThumbnail AutoPlaybackMediaThumbnailPrefab => _autoPlaybackMediaThumbnailPrefab;
        public Transform AutoPlaybackThumbnailContainer => _autoPlaybackThumbnailContainer;
        public GameObject LargeImagePanelPrefab => _largeImagePanelPrefab;
        public GameObject SmallImagePanelPrefab => _smallImagePanelPrefab;
        public Transform MediaViewerTransform => _mediaViewerTransform;
        public GameObject VideoPanelPrefab => _videoPanelPrefab;
        public List<CADFile> MediaList { get; private set; }
        public Sprite ImageSprite => _imageSprite;
        public Sprite VideoSprite => _videoSprite;
        public Sprite PointCloudSprite => _pointCloudSprite;
        public bool GuideMediaLoaded { get; private set; }
        private GuideDataManager DataManager => _guidesManager.DataManager;


        /// <summary>
        /// A media entry with no instances creates nothing. Entries reported as missing on the
        /// server do not stop the loop. The flag is set and the progress panel hidden only after
        /// every awaited item has finished.
        /// </summary>
        public async Task LoadGuideMedia()
        {
            for (var i = 0; i < DataManager.Media.Count; i++)
            {
                for (int m = 0; m < DataManager.Media[i].Instances.Count; m++)
                {
                    GuideStartPanel.Instance.ShowLoadingProgressPanel($"Loading media: '{DataManager.Media[i].Name}'");
                    await CreateMediaItemFromData(i, m);
                }
            }
            GuideMediaLoaded = true;
            GuideStartPanel.Instance.HideProgressPanel();
        }
        
        public async Task CreateNewMediaItem(int mediaIndex)
        {
            // The GuidesMediaItem component is added by the constructor. The object is parented to
            // the holder at local origin, so UnloadAllMedia later finds it as a child.
            GameObject newMedia = new GameObject(_guidesManager.DataManager.GetMediaName(mediaIndex), typeof(GuidesMediaItem));
            newMedia.transform.SetParent(_mediaHolder);
            newMedia.transform.localPosition = Vector3.zero;
            _lastMediaItemLoaded = newMedia.GetComponent<GuidesMediaItem>();
            await _lastMediaItemLoaded.InitialiseAsNew(mediaIndex);
            
            // Registration follows the awaited initialisation, so the models manager receives the
            // item only after it has been set up.
            GuideModelsManager.Instance.AddToLoadedObjects(_lastMediaItemLoaded);
        }
        
        public async Task CreateMediaItemFromData(int mediaIndex, int instanceIndex)
        {
            // A file missing on the server is reported and skipped before any GameObject is
            // created, so nothing is left under the holder for it.
            if (!DataManager.MediaExistsOnServer(mediaIndex))
            {
                GuideStartPanel.Instance.ShowErrorPanel("Error:",
                    $"Failed to find media '{DataManager.Media[mediaIndex].Name}' \nwith Id {DataManager.Media[mediaIndex].Id} \non the server. The media will not be loaded.");
                return;
            }
            GameObject newMedia = new GameObject(_guidesManager.DataManager.GetMediaName(mediaIndex), typeof(GuidesMediaItem));
            newMedia.transform.SetParent(_mediaHolder);
            newMedia.transform.localPosition = Vector3.zero;
            _lastMediaItemLoaded = newMedia.GetComponent<GuidesMediaItem>();
            await _lastMediaItemLoaded.InitialiseFromData(mediaIndex, instanceIndex);
            
            GuideModelsManager.Instance.AddToLoadedObjects(_lastMediaItemLoaded);
        }

        public Sprite GetMediaImageData(GuidesMediaItem media)
        {
            Guid mediaId = _guidesManager.DataManager.GetMediaId(media);
            string fileName = _guidesManager.DataManager.GetMediaName(media);
            // The file cache maps the media id and name to a local path, and that file's bytes are
            // decoded into a sprite.
            string path = Managers.Get<FileCacheManager>().RequestGuideMedia(mediaId, fileName, DateTime.UtcNow);
            var imageByte = File.ReadAllBytes(path);
            return GetSprite(imageByte);
        }
        
        public Sprite GetMediaImageData(int mediaIndex)
        {
            // Non-image media get the shared video sprite instead of a decoded picture.
            if (DataManager.MediaIsImage(mediaIndex))
            {
                Guid mediaId = _guidesManager.DataManager.GetMediaId(mediaIndex);
                string fileName = _guidesManager.DataManager.GetMediaName(mediaIndex);
                string path = Managers.Get<FileCacheManager>().RequestGuideMedia(mediaId, fileName, DateTime.UtcNow);
                var imageByte = File.ReadAllBytes(path);
                return GetSprite(imageByte);
            }
            else
            {
                return _videoSprite;
            }
        }

        public void UnloadAllMedia()
        {
            // Destroy takes effect at the end of the frame, so the children still exist until
            // then.
            foreach (Transform child in _mediaHolder)
            {
                Destroy(child.gameObject);
            }
            GuideMediaLoaded = false;
        }
        
        private Sprite GetSprite(byte[] imageByte)
        {
            // The 2 by 2 size is only a starting value. LoadImage replaces the texture's size and
            // contents with the decoded PNG or JPG data, so a 640 by 480 image yields a sprite
            // rectangle of 0, 0, 640, 480, pivoted at the bottom-left corner.
            var texture2d = new Texture2D(2, 2);
            texture2d.LoadImage(imageByte);
            return Sprite.Create(texture2d, new Rect(0, 0, texture2d.width, texture2d.height), Vector2.zero);
        }

        private void DownloadNonProcList()
        {
            var path = Path.Combine(Managers.Get<FileCacheManager>().CachePath, MEDIA_LIST_FILE);
            // Wait blocks the caller until the download task finishes, so the file at path is
            // complete before GetMediaList reads it. This runs inside Awake.
            Task.Run(() => WebClientManager.Instance.DownloadScanDataAsync(path, null)).Wait();
            MediaList = GetMediaList(path);
        }

        private List<CADFile> GetMediaList(string listPath)
        {
            List<CADFile> list = new List<CADFile>();
            
            XmlSerializer serializer = new XmlSerializer(typeof(ScanDataXMLHandler));
            // A missing list file gives an empty list, not an error.
            if (File.Exists(listPath))
            {
                var fileStream = new FileStream(listPath, FileMode.Open);
                // With DTD processing prohibited and no resolver set, the reader processes no
                // document type definitions and fetches no external resources.
                var xmlReader = XmlReader.Create(fileStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                ScanDataXMLHandler prod = (ScanDataXMLHandler)serializer.Deserialize(xmlReader);
                if (prod.NonProcFile != null)
                {
                    foreach (var file in prod.NonProcFile)
                    {
                        // Only entries whose Type is exactly GuideMedia are copied, and each
                        // resulting CADFile has Experiences left null.
                        if (file.Type == "GuideMedia")
                        {
                            list.Add(new CADFile
                            {
                                FileSize = file.FileSize,
                                Id = file.Id,
                                Name = file.Name,
                                Folder = file.Folder,
                                Experiences = null,
                                ModifiedDate = file.ModifiedDate
                            });
                        }
                    }
                }

                fileStream.Close();
            }

            return list;
        }
        
        private void Awake()
        {
            // The first instance to wake keeps Instance, but every instance still downloads the
            // list below.
            if (Instance == null)
            {
                Instance = this;
            }
            
            DownloadNonProcList();
            GuideMediaLoaded = false;
        }
    }
}
