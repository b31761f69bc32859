/*
 * Row for a data cached file: it shows the friendly name, picks a thumbnail, and hides the delete
 * button for recognised listing files.
 */
using TMPro;
using UnityEngine;
using XR.External;
using XR.Utility;
using UnityEngine.UI;

namespace XR.ManageCache
{
	public class DataCachedFileRow : BaseCachedFileRow
	{
		#region Interface

		[Header("Data Row Specific Fields")]
		[SerializeField] private Button _deleteButton;
		[SerializeField] private Sprite _listingsFileIcon;

		//Public functions
		public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
		{
			DataCachedFile dataCachedFile = cachedFile as DataCachedFile;

			base.SetLinkedFile(dataCachedFile, linkedPanel);

			_userFriendlyFileName = dataCachedFile.FileName;
			_fileNameText.text = _userFriendlyFileName;

			if (dataCachedFile.IsIdentified)
			{
				_deleteButton.gameObject.SetActive(false); //We do not want to be able to delete our listings files, doing so would cause major issues

				_thumbnailImage.sprite = _listingsFileIcon;
			}
			else
			{
				// Unrecognised data files get the default icon and keep their delete button.
				_thumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
			}
		}

		/// <summary>
		/// The base removes the entry from the panel and from the file cache manager; this row then
		/// destroys its own GameObject.
		/// </summary>
		public override void OnDeleteButtonClicked()
		{
			base.OnDeleteButtonClicked();

			Destroy(gameObject);
		}

		#endregion

		#region Implementation

		#region Members

		private string _userFriendlyFileName;

		#endregion

		#endregion
	}
}
