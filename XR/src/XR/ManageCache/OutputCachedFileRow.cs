using TMPro;
using UnityEngine;
using XR.External;

namespace XR.ManageCache
{
    /// <summary>
    /// Class derived from component associated with a CachedFile prefab row, displaying and allowing interaction with said file
    /// </summary>
    public class OutputCachedFileRow : BaseCachedFileRow
    {
        [Header("Model Row Specific Fields")]
        [SerializeField] TextMeshProUGUI _guidText = null;

        private CADFile _linkedCADFile = null;

        /// <summary>
        /// Function displaying the properties of the cache file in the UI
        /// </summary>
        /// <param name="cachedFile"></param>
        /// <param name="linkedPanel"></param>
        public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
        {
            OutputCachedFile modelCachedFile = cachedFile as OutputCachedFile;
            // A non-output file gives null here and fails on the next lines.
            base.SetLinkedFile(modelCachedFile, linkedPanel);

            _linkedCADFile = modelCachedFile.CADFile;

            if (_linkedCADFile != null)
            {
                _fileNameText.text = _linkedCADFile.Name;
                if (_linkedCADFile.HasImage)
                {
                    _thumbnailImage.sprite = _linkedCADFile.ImageSprite;
                }
                else if (modelCachedFile.BaseModelCADFile != null)
                {
                    _thumbnailImage.sprite = AdditionalFileHelper.Instance.AlternateBinaryIcon;
                }
                else
                {
                    // Outputs with no image and no base model share the model placeholder icon.
                    _thumbnailImage.sprite = linkedPanel.ModelNoThumbnailIcon;
                }
            }
            else
            {
                _thumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
                _fileNameText.text = "Model Name Unknown";
            }

            // Guid reads CADFile.Id, so it is only read when CADFile is set.
            _guidText.text = _linkedCADFile != null ? modelCachedFile.Guid : string.Empty;
        }

        /// <summary>
        /// Called when the delete button is clicked, deleting the local cache file representation and prefab
        /// </summary>
        public override void OnDeleteButtonClicked()
        {
            // The base class removes the cache entry before the row object is destroyed.
            base.OnDeleteButtonClicked();
            
            Destroy(gameObject);
        }
    }
}
