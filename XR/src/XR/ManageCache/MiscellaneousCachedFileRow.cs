using TMPro;
using UnityEngine;

namespace XR.ManageCache
{
    /// <summary>
    /// Class derived from component associated with a CachedFile prefab row, displaying and allowing interaction with said file
    /// </summary>
    public class MiscellaneousCachedFileRow : BaseCachedFileRow
    {
        [Header("Miscellaneous Row Specific Fields")]
        [SerializeField] TextMeshProUGUI _miscellaneousFileTypeText = null;

        [Header("Miscellaneous Sprites")]
        [SerializeField] Sprite _videoSprite = null;

        /// <summary>
        /// Function changing display/functionality based on the file type assigned to it
        /// </summary>
        /// <param name="cachedFile"></param>
        /// <param name="linkedPanel"></param>
        public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
        {
            // The cast yields null for other file types, which would fail on the next lines.
            MiscellaneousCachedFile miscellaneousCachedFile = cachedFile as MiscellaneousCachedFile;

            base.SetLinkedFile(miscellaneousCachedFile, linkedPanel);

            _fileNameText.text = miscellaneousCachedFile.FileName;

            DisplayContentForFileType();
        }

        private void DisplayContentForFileType()
        {
            // Only PathAnalysisVideo gets the video sprite; other types keep the prefab's
            // thumbnail.
            if ((_linkedCachedFile as MiscellaneousCachedFile).FileMiscellaneousType == MiscellaneousCachedFile.MiscellaneousType.PathAnalysisVideo)
            {
                _thumbnailImage.sprite = _videoSprite;
                _miscellaneousFileTypeText.text = "Path Analysis Video";
            }
            else
            {
                _miscellaneousFileTypeText.text = "Miscellaneous File";
            }
        }

        /// <summary>
        /// Called when the delete button is clicked, deleting the local cache file representation and prefab
        /// </summary>
        public override void OnDeleteButtonClicked()
        {
            // Lets the base class remove the cache entry before this row's object is destroyed.
            base.OnDeleteButtonClicked();

            // Destroy takes effect at the end of the frame, so the row stays visible until then.
            Destroy(gameObject);
        }
    }
}
