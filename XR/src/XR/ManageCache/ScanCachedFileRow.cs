using TMPro;
using UnityEngine;
using XR.External;

namespace XR.ManageCache
{
    /// <summary>
    /// Class derived from component associated with a CachedFile prefab row, displaying and allowing interaction with said file
    /// </summary>
    public class ScanCachedFileRow : BaseCachedFileRow
    {
        [Header("Scan Row Specific Fields")]
        [SerializeField] TextMeshProUGUI _guidText = null;

        private CADFile _linkedCADFile = null;

        /// <summary>
        /// Function displaying the properties of the cache file in the UI
        /// </summary>
        /// <param name="cachedFile"></param>
        /// <param name="linkedPanel"></param>
        public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
        {
            ScanCachedFile scanCachedFile = cachedFile as ScanCachedFile;
            // A non-scan entry gives null here and fails on the next lines.
            base.SetLinkedFile(scanCachedFile, linkedPanel);

            _linkedCADFile = scanCachedFile.ScanFile;

            if (_linkedCADFile != null)
            {
                _fileNameText.text = _linkedCADFile.Name;
                if (_linkedCADFile.HasImage)
                {
                    _thumbnailImage.sprite = _linkedCADFile.ImageSprite;
                }
                else
                {
                    // Scans have no base-model fallback; an image-less scan gets the scan
                    // placeholder icon.
                    _thumbnailImage.sprite = linkedPanel.ScanNoThumbnailIcon;
                }
            }
            else
            {
                _thumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
                _fileNameText.text = "Scan Name Unknown";
            }

            // Guid reads ScanFile.Id, so it is only read when ScanFile is present.
            _guidText.text = _linkedCADFile != null ? scanCachedFile.Guid : string.Empty;
        }

        /// <summary>
        /// Called when the delete button is clicked, deleting the local cache file representation and prefab
        /// </summary>
        public override void OnDeleteButtonClicked()
        {
            base.OnDeleteButtonClicked();
            
            Destroy(gameObject);
        }
    }
}
