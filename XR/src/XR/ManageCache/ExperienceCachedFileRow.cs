/*
 * A cache-management row that shows one cached experience: its thumbnail, type name, file name,
 * guid, and a related-content area describing what the experience links to. SetLinkedFile hands
 * the file to the base row, stores its Experience, then fills the related-content and main fields
 * from it. Deleting a panoramic experience also clears a directory, then runs the base deletion
 * and destroys this row's GameObject.
 */
using TMPro;
using UnityEngine;
using XR.External;
using UnityEngine.UI;
using XR.Utility;
using XR.General;

namespace XR.ManageCache
{
	public class ExperienceCachedFileRow : BaseCachedFileRow
	{
		#region Interface

		[Header("Experience Row Specific Fields")]
		[SerializeField] private TextMeshProUGUI _experienceTypeText;
		[SerializeField] private TextMeshProUGUI _guidText;

		[Header("Related Content UI")]
		[SerializeField] private Image _relatedContentThumbnailImage;
		[SerializeField] private TextMeshProUGUI _relatedContentText;

		//Public functions
		public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
		{
			// The as-cast yields null for any other CachedFile subtype, and reading Experience
			// below would then throw, so callers must pass an ExperienceCachedFile.
			ExperienceCachedFile experienceCachedFile = cachedFile as ExperienceCachedFile;

			base.SetLinkedFile(experienceCachedFile, linkedPanel);

			// Must be assigned before DisplayRelatedContent, which reads it.
			_linkedExperience = experienceCachedFile.Experience;

			// DisplayRelatedContent checks _linkedExperience for null before reading its Type,
			// so this call also handles a missing Experience.
			DisplayRelatedContent(experienceCachedFile);

			if (_linkedExperience != null)
			{
				_thumbnailImage.sprite = AdditionalFileHelper.Instance.GetSpriteForAdditionalFile(_linkedExperience);
				_experienceTypeText.text = AdditionalFileHelper.Instance.GetDisplayNameForExperience(_linkedExperience);
			}
			else
			{
				// With no Experience, the row falls back to the default icon and a blank type
				// label.
				_thumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
				_experienceTypeText.text = "";
			}

			_fileNameText.text = experienceCachedFile.FileName;
			_guidText.text = experienceCachedFile.Guid;
		}

		public override void OnDeleteButtonClicked()
		{
			// Type is matched as an exact, case-sensitive string.
			if(_linkedExperience != null && _linkedExperience.Type == "PanoramicImages")
			{
				// Panoramic experiences also remove the directory at FilePath before the base
				// deletion.
				Managers.Get<FileCacheManager>().DeleteCachedDirectory(_linkedCachedFile.FilePath);
			}
			base.OnDeleteButtonClicked();
			// The row removes itself only after the base deletion has run.
			Destroy(gameObject);
		}

		#endregion

		#region Implementation

		#region Members

		/// <summary>
		/// May be null; set in SetLinkedFile and read by deletion and DisplayRelatedContent.
		/// </summary>
		private Experience _linkedExperience;

		#endregion

		//Private functions
		private void DisplayRelatedContent(ExperienceCachedFile experienceCachedFile)
		{
			// Checked in order: panoramic first, then linked layout, then CAD file, then the
			// unknown fallback.
			if (_linkedExperience != null && _linkedExperience.Type == "PanoramicImages")
			{
				_relatedContentText.text = "No Linked Data";
				_relatedContentThumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
			}
			else if (experienceCachedFile.LinkedLayoutName != null)
			{
				// A non-null layout name wins even when a CAD file is also set; for example,
				// layout "Hall" shows "Linked Experience: Hall".
				_relatedContentText.text = "Linked Experience: " + experienceCachedFile.LinkedLayoutName;
				_relatedContentThumbnailImage.sprite = AdditionalFileHelper.Instance.FactoryLayoutIcon;
			}
			else if (experienceCachedFile.CADFile != null)
			{
				_relatedContentText.text = "Linked Model: " + experienceCachedFile.CADFile.Name;
				if (experienceCachedFile.CADFile.HasImage)
				{
					_relatedContentThumbnailImage.sprite = experienceCachedFile.CADFile.ImageSprite;
				}
				else
				{
					// Models with no image use the panel's placeholder icon.
					_relatedContentThumbnailImage.sprite = _manageCachePanel.ModelNoThumbnailIcon;
				}
			}
			else
			{
				_relatedContentThumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
				_relatedContentText.text = "Linked Content Unknown";
			}
		}

		#endregion
	}
}
