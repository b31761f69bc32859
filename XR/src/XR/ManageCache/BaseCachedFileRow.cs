/*
 * Base for a row in the cache management list that shows one cached file: SetLinkedFile stores the
 * file and its owning panel, then fills the size and date text, and subclasses add the name and
 * thumbnail. Deleting removes the entry from the panel first and then asks FileCacheManager to
 * delete the file.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Utility;

namespace XR.ManageCache
{
	public abstract class BaseCachedFileRow : MonoBehaviour
	{
		#region Interface

		[Header("Base Cached File Row Fields")]
		[SerializeField] protected Image _thumbnailImage;
		[SerializeField] protected TextMeshProUGUI _fileNameText;
		[SerializeField] protected TextMeshProUGUI _fileSizeText;
		[SerializeField] protected TextMeshProUGUI _dateDownloadedText;

		protected CachedFile _linkedCachedFile;
		protected ManageCachePanel _manageCachePanel;

		//Public functions
		public virtual void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
		{
			// This must be stored before GetFileSizeText runs, because that method reads this
			// field.
			_linkedCachedFile = cachedFile;
			_manageCachePanel = linkedPanel;

			_fileSizeText.text = GetFileSizeText();
			_dateDownloadedText.text = cachedFile.DateCreated.ToDateTimeText();
		}

		public virtual void OnDeleteButtonClicked()
		{
			_manageCachePanel.DeleteCachedEntry(_linkedCachedFile);
			Managers.Get<FileCacheManager>().DeleteCachedFile(_linkedCachedFile);
			//extended functionality in inherited rows
		}

		//Protected functions
		protected string GetFileSizeText()
		{
			if (_linkedCachedFile == null)
			{
				Debug.LogError("GetFileSizeText returning emptry string as linked CachedFile is null");
				return "";
			}

			// Zero gets its own label, so data files, which report a size of 0, read "0 KB".
			return _linkedCachedFile.FileSize == 0 ? "0 KB" : _linkedCachedFile.FileSize.ToSizeString();
		}

		#endregion
		#region Implementation

		#region Properties

		protected string LinkedFilePath
		{
			get
			{
				return _linkedCachedFile.FilePath;
			}
		}

		#endregion
		#endregion
	}
}
