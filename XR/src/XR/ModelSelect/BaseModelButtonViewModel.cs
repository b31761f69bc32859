/*
 * Drives one tile in a model-selection grid. SetFile takes a listing entry and, by its selectable
 * type, fills the name, size, thumbnail, icons and experience dropdown through SetProject,
 * SetCADFile, SetGuide or SetPanoramic. OnSelect sends the click to the linked
 * BaseSelectModelViewModel, using the same type to pick the call. Cacheable entries are kept in
 * _cacheableDataListing and their cached state is shown on the indicator button. While a cache
 * download runs, MonitorDownloadToCache runs on the linked view model and stops once the tile is
 * bound to another entry. SetLinkedSelectModelViewModel must run before OnSelect and before
 * SetFile for CAD, guide or panoramic entries, because those paths dereference the linked view
 * model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Tallafen.ProductionLayout;
using Ionic.Zip;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Utility;
using File = System.IO.File;
using GameObjectExtensions = XR.Utility.GameObjectExtensions;
using Path = System.IO.Path;

namespace XR.ModelSelect
{
	/// <summary>
	/// Initialize fetches the Button with GetComponent, and this attribute makes Unity add an Image
	/// and a Button whenever the component is added.
	/// </summary>
	[RequireComponent(typeof(Image), typeof(Button))]
	public class BaseModelButtonViewModel : MonoBehaviour
	{
		/// <summary>
		/// Returns _file, which is set only by SetCADFile; it is null for project, guide and
		/// panoramic bindings and after Deactivate.
		/// </summary>
		public CADFile CADFile => _file;

		/// <summary>
		/// Gates every use of _cachedIndicatorButton, so that button must be assigned whenever this
		/// is true; Initialize also wires the download and delete actions only under this flag.
		/// </summary>
		[SerializeField]
		private bool CanDownloadToCache = false;
		[SerializeField] private TextMeshProUGUI nameText = null;
		[SerializeField] private TextMeshProUGUI sizeText = null;
		[SerializeField] private Image modelImage = null;
		[SerializeField] private Image guideImage = null;
		[SerializeField] private ButtonBehaviour _buttonBehaviour = null;
		/// <summary>
		/// Used to cover the tile with a "not available in Cache" message when the web client is
		/// disabled and the entry is not cached.
		/// </summary>
		[SerializeField] protected FileSelectBlockingPanel _blockingPanel = null;
		
		[Header("Indicator Elements")]
		
		[SerializeField] private ModelButtonTextTooltip experienceCountTooltip = null;
		[SerializeField] private GameObject commonIcon = null;
		[SerializeField] private GameObject animationIcon = null;
		[SerializeField] private GameObject ungroupIcon = null;
		[SerializeField] private GameObject outputIcon = null;
		[SerializeField] private TMP_Dropdown experienceDropdown = null;
		/// <summary>
		/// Set by Initialize so that Awake and SetFile run it once; SetFile can arrive on an object
		/// that has not been activated yet, before Awake.
		/// </summary>
		private bool _initialized;

		[Header("Sprites")]
		
		[SerializeField] private Sprite noThumbnailImage = null;
		[SerializeField] private Sprite folderSprite = null;
		[SerializeField] private Sprite pointCloudImage = null;
		
		[SerializeField] private Sprite _panoramicImageSprite;
		
		[Header("Thumbnail Backing")]
		
		[SerializeField] private Image thumbnailBackingImage = null;
		[SerializeField] private Sprite thumbnailBackingSprite = null;

		[SerializeField] private XR.General.ProgressPanelViewModel _downloadToCacheProgressPanel = null;
		[SerializeField] private FileCacheStatusIndicatorButton _cachedIndicatorButton = null;
		
		protected Button _button;
		
		/// <summary>
		/// When a subclass sets this, the dropdown default moves to the experience named exactly
		/// "Snapshots".
		/// </summary>
		protected bool _isSnapshotsDefault = false;
		
		protected Color _projectImageColour = new Color(1f, 1f, 1f, 0.9f); // can be overriden per app

		private CADFile _file;
		/// <summary>
		/// Copied from isGuide in SetCADFile; OnSelect then passes the first "Guide" experience
		/// instead of null.
		/// </summary>
		private bool _guideView;
		private bool _isPanorama;
		
		protected BaseSelectModelViewModel _linkedSelectModelVM;
		
		private FileCacheManager _cacheManager;

		/// <summary>
		/// Changed only through SetFileCachedStatus; UpdateCADFileCachedStatus compares the
		/// manager's answer against it to decide whether the listing needs refreshing.
		/// </summary>
		public bool IsCached { get; private set; }

		public void SetLinkedSelectModelViewModel(BaseSelectModelViewModel selectModelVM)
		{
			_linkedSelectModelVM = selectModelVM;
		}

		/// <summary>
		/// SetFile compares the incoming type with this to decide whether the tile must be cleared
		/// before rebinding.
		/// </summary>
		private EModelListingSelectableType _previousSelectableType;

		private ModelListingSelectable _modelListingSelectable;

		/// <summary>
		/// The bound entry seen as cacheable data, or null for project folders.
		/// MonitorDownloadToCache compares this reference against its captured copy to notice that
		/// the tile was rebound.
		/// </summary>
		private ICacheableData _cacheableDataListing;
		
		/// <summary>
		/// The condition reduces to "previous is None or differs from the new type". For example,
		/// CADFile followed by CADFile rebinds without clearing, while CADFile followed by
		/// ProjectFolder clears first. A type with no case is still recorded as the previous type,
		/// and the tile keeps whatever the optional Deactivate left.
		/// </summary>
		public virtual void SetFile(ModelListingSelectable modelListingSelectable, bool isLibrary = false, bool isGuide = false)
		{
			if (!_initialized)
			{
				Initialize();
			}
			
			// Cleared before dispatch because SetProject never sets it, so a folder tile holds no
			// stale listing, and a monitor coroutine for the old entry exits on its next frame.
			_cacheableDataListing = null;
			_modelListingSelectable = modelListingSelectable;
			
			var currentSelectableType = modelListingSelectable.SelectableType;

			// Determine if we should Deactivate the UI based on the type 
			// The logic is - if no previous type, or should always deactivate on CADFile type or if type different from previous
			// this fixes a UI issue when returning back to Home from one of the selections
			if (_previousSelectableType == EModelListingSelectableType.None || 
			    (_previousSelectableType != EModelListingSelectableType.None && _previousSelectableType != currentSelectableType))
			{
				Deactivate();	
			}
			
			switch (modelListingSelectable.SelectableType)
			{
				case EModelListingSelectableType.ProjectFolder:
				{
					SetProject(modelListingSelectable, isLibrary);
					break;
				}
				case EModelListingSelectableType.CADFile:
				{
					SetCADFile(modelListingSelectable, isLibrary, isGuide);
					break;
				}
				case EModelListingSelectableType.Guide:
				{
					SetGuide(modelListingSelectable);
					break;
				}
				case EModelListingSelectableType.Panoramic:
				{
					SetPanoramic(modelListingSelectable);
					break;
				}
			}
			
			_previousSelectableType = currentSelectableType;
		}

		/// <summary>
		/// Returns early until Initialize has found the Button. Every step sits inside one try, so
		/// an exception from any step ends the reset at that step without reaching the caller.
		/// </summary>
		public void Deactivate()
		{
			if (_button == null)
			{
				return;
			}

			try
			{
				if (_downloadToCacheProgressPanel != null)
				{
					// Puts the progress panel into the same state the Set methods use when no
					// download is running.
					_downloadToCacheProgressPanel.SetProgress(1f, true);
				}

				SetInteractable(false);
				nameText.text = string.Empty;
				sizeText.text = string.Empty;
				nameText.gameObject.SetActive(false);
				sizeText.gameObject.SetActive(false);
				if (guideImage != null)
				{
					guideImage.enabled = false;
				}

				modelImage.enabled = false;
				commonIcon.SetActive(false);
				if (CanDownloadToCache)
				{
					_cachedIndicatorButton.gameObject.SetActive(false);
				}
				
				if (_blockingPanel != null)
				{
					_blockingPanel.SetPanelActiveState(false, "");
				}
				
				if (animationIcon != null)
				{
					animationIcon.SetActive(false);
				}
				
				if (ungroupIcon != null)
				{
					ungroupIcon.SetActive(false);
				}
				
				if (outputIcon != null)
				{
					outputIcon.SetActive(false);
				}
				
				SetThumbnailBackingImageState(false);

				// Dropping both references makes a running MonitorDownloadToCache for the old
				// entry stop at its next check.
				_file = null;
				_cacheableDataListing = null;
				
				if (experienceDropdown != null)
				{
					experienceDropdown.gameObject.SetActive(false);
				}
				
				if (experienceCountTooltip != null)
				{
					experienceCountTooltip.gameObject.SetActive(false);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Uses the entry from the last SetFile call, so SetFile must have run at least once; the
		/// cast results are passed on as they are.
		/// </summary>
		public virtual void OnSelect()
		{
			switch (_modelListingSelectable.SelectableType)
			{
				case EModelListingSelectableType.ProjectFolder:
				{
					var projectFolder = _modelListingSelectable as ProjectFolder;
					_linkedSelectModelVM.ProjectTileSelected(projectFolder);
					break;
				}

				case EModelListingSelectableType.CADFile:
				{
					// Picks the first experience whose Type is exactly "Guide" (case-sensitive).
					// If none matches, null is passed, the same as the non-guide path. The loop
					// needs Experiences to be non-null.
					if(_guideView)
					{
						// this is a guide option, lets work out which experience to pick in cases where there's more than one

						Experience selectedExperience = null;

						for(int i = 0; i < _file.Experiences.Length; i++)
						{
							if(_file.Experiences[i].Type == "Guide")
							{
								selectedExperience = _file.Experiences[i];
								break;
							}
						}
						
						_linkedSelectModelVM.TileSelected(_file, selectedExperience);
					}
					else
					{
						_linkedSelectModelVM.TileSelected(_file, null);
					}
					break;
				}

				case EModelListingSelectableType.Guide:
				{
					var productionLayoutFile = _modelListingSelectable as Guide;
					_linkedSelectModelVM.GuideTileSelected(productionLayoutFile);
					break;
				}
				case EModelListingSelectableType.Panoramic:
				{
					var panoramicFile = _modelListingSelectable as PanoramicFile;
					_linkedSelectModelVM.PanoramicTileSelected(panoramicFile);
					break;
				}
			}
		}

		/// <summary>
		/// Wired to the indicator button in Initialize. A progress value in [0, 1) means a download
		/// is already running, so the call does nothing. Any other value, such as 1 or a negative
		/// number, starts a new download and a monitor on the linked view model. For example, 0.4
		/// is ignored and -1 starts the download.
		/// </summary>
		public void DownloadModelToCache()
		{
			if (_cacheableDataListing == null)
			{
				return;
			}

			if (!(_cacheableDataListing.DownloadToCacheProgress >= 0f && _cacheableDataListing.DownloadToCacheProgress < 1f)) // tells us if a download is already in progress
			{
				_cacheableDataListing.DownloadToCache();
				_linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
			}
		}

		/// <summary>
		/// After removing the entry and marking it uncached, a cached-only view rebuilds its
		/// filtered listing, which may drop this tile. Any other view only refreshes the existing
		/// buttons.
		/// </summary>
		public void DeleteModelFromCache()
		{
			if (_cacheableDataListing == null)
			{
				return;
			}

			_cacheableDataListing.RemoveFromCache();
			SetFileCachedStatus(false);
			if (_linkedSelectModelVM.ShowCachedFilesOnly)
			{
				_linkedSelectModelVM.RefreshSelectableFilterListing();
			}
			else
			{
				_linkedSelectModelVM.UpdateModelButtons();
			}
		}

		/// <summary>
		/// Polls the listing's progress once per frame and mirrors it on the progress panel. The
		/// loop ends when progress leaves [0, 1) or the listing is cleared, and then the tile is
		/// marked cached. It does this only when the same listing is still bound and finished.
		/// </summary>
		public IEnumerator MonitorDownloadToCache()
		{
			// Without a bound cacheable entry there is nothing to watch.
			if (_cacheableDataListing == null)
			{
				yield break;
			}
			
			// note if download is already completed on entry
			if (_cacheableDataListing.DownloadToCacheProgress == 1f)
			{
				yield break;
			}

			// Captured so that a rebind, which replaces _cacheableDataListing, can be told apart
			// from the same entry finishing.
			var listing = _cacheableDataListing;
			
			yield return null;
			
			while (_cacheableDataListing == listing)
			{
				if (_cacheableDataListing.DownloadToCacheProgress >= 0f && _cacheableDataListing.DownloadToCacheProgress <1f)
				{
					_downloadToCacheProgressPanel.gameObject.SetActive(true);
					_downloadToCacheProgressPanel.SetProgress(_cacheableDataListing.DownloadToCacheProgress);
				}
				else
				{
					break;
				}
				yield return null;
			}

			// The tile now shows another entry, so the panel is left untouched for that binding.
			if (_cacheableDataListing != listing)
			{
				yield break;
			}

			// The loop left [0, 1) below zero, for example at -1. The panel is reset and the
			// cached status is left unchanged.
			if (listing.DownloadToCacheProgress < 1f)
			{
				_downloadToCacheProgressPanel.SetProgress(1f, true);
				yield break;
			}
			
			// Only progress of exactly 1 for the same entry reaches this point, which marks the
			// tile cached and refreshes the listing.
			_downloadToCacheProgressPanel.SetProgress(1f);
			SetFileCachedStatus(true);
			_linkedSelectModelVM.UpdateModelButtons();
		}

		/// <summary>
		/// Casts the bound entry to CADFile, so for other entry types the manager receives null.
		/// The listing is refreshed only when the answer differs from IsCached; for example,
		/// IsCached false with a manager answer of true refreshes the listing and then sets true.
		/// </summary>
		public void UpdateCADFileCachedStatus()
		{
			var isFileCached = _cacheManager.GetFileCachedStatus(_modelListingSelectable as CADFile);
			if (isFileCached != IsCached)
			{
				_linkedSelectModelVM.UpdateModelButtons();
			}

			SetFileCachedStatus(isFileCached);
		}

		/// <summary>
		/// Folder tiles are not cacheable. Library folders take their sprite from LayoutData by
		/// name, and the colour output is discarded; plain folders use folderSprite and hide the
		/// cache indicator.
		/// </summary>
		private void SetProject(ModelListingSelectable modelListingSelectable, bool isLibrary)
		{
			var projectFolder = modelListingSelectable as ProjectFolder;
			modelImage.color = Color.white;
			if (isLibrary) // its either Project Folder or Library
			{
				Color libraryColour;
				modelImage.sprite = LayoutData.Instance.GetSpriteForLibaray(projectFolder.Name, out libraryColour);
			}
			else
			{
				modelImage.sprite = folderSprite;
				if (CanDownloadToCache)
				{
					_cachedIndicatorButton.gameObject.SetActive(false);
				}
			}

			// HtmlDecode turns entity-encoded names back into plain text, for example "&amp;" into
			// "&".
			nameText.text = WebUtility.HtmlDecode(projectFolder.Name);
			var sizeString = string.Empty;
			// For example, a count of 1 gives "1 Item", 3 gives "3 Items", and 0 leaves the size
			// text empty.
			if(projectFolder.SelectableCount > 0)
			{
				sizeString = projectFolder.SelectableCount.ToString();
				sizeString += projectFolder.SelectableCount == 1 ? " Item" : " Items";
			}
			sizeText.text = sizeString;

			nameText.gameObject.SetActive(true);
			sizeText.gameObject.SetActive(true);
			commonIcon.SetActive(false);
			modelImage.enabled = true;
			SetInteractable(true);
			gameObject.SetActive(true);
		}
		
		private void SetCADFile(ModelListingSelectable modelListingSelectable, bool isLibrary = false, bool isGuide = false)
		{
			var file = modelListingSelectable as CADFile;

			_cacheableDataListing = file;
			_file = file;
			_guideView = isGuide;

			if (CanDownloadToCache)
			{
				_cachedIndicatorButton.gameObject.SetActive(true);
			}
			
			// A ".tallafen" name marks a panorama only outside the guide view.
			if(Path.GetExtension(_file.Name) == ".tallafen" && !isGuide)
			{
				_isPanorama = true;
			}
			else
			{
				_isPanorama = false;
			}
			
			// This needs a GameObject named "GraphicsManager" in the scene, and it reads
			// Experiences[0] only when the array has an entry.
			var graphicsManager = GameObject.Find("GraphicsManager").GetComponent<GraphicsManager>();
			
			if (graphicsManager.ModelLoadStyle == ModelLoadStyle.SingleModel && _file.Experiences != null && _file.Experiences.Length > 0 && _file.Experiences[0].Type == "ScanData")
			{
				// FindObjectsOfTypeAll also returns inactive screens. A screen is shown only when
				// its scene switcher, searched among inactive children as well, has this tile's
				// GameObject as its Panel; each screen needs such a switcher.
				foreach(var screen in Resources.FindObjectsOfTypeAll<WarpToolscreen>())
				{
					var sceneSwitcher = screen.GetComponentInChildren<WarpSceneSwitcher>(true);
					if(sceneSwitcher.Panel == gameObject)
					{
						screen.Show();
					}
				}
			}

			// Fetched once and reused by every later binding of this tile.
			if (_cacheManager == null)
			{ 
				_cacheManager = Managers.Get<FileCacheManager>();
			}
			
			var downloaded = false;
			modelImage.color = Color.white;
			SetThumbnailBackingImageState(false);
			// Thumbnails are chosen in order: the entry's own image with the backing sprite; then,
			// for an empty Id, the decoded name and a sprite only if posed; otherwise a
			// placeholder chosen by the first experience's Type. Only the empty-Id branch sets
			// downloaded.
			if (file.HasImage)
			{
				modelImage.sprite = file.ImageSprite;
				nameText.text = string.Empty;
				sizeText.text = string.Empty;
				SetThumbnailBackingImageState(true);
			}
			
			else if (file.Id == Guid.Empty)
			{
				if (file.IsPosedModel)
				{
					modelImage.sprite = file.ImageSprite;
				}
				
				nameText.text = WebUtility.HtmlDecode(file.Name);
				downloaded = true;
			}
			else
			{
				nameText.text = string.Empty;
				sizeText.text = string.Empty;
				if (file.Experiences != null && file.Experiences.Length > 0 && file.Experiences[0].Type == "ScanData")
				{
					modelImage.sprite = pointCloudImage;
				}
				else if (file.Experiences != null && file.Experiences.Length > 0 && file.Experiences[0].Type == "PanoramicImages")
				{
					modelImage.sprite = _panoramicImageSprite;
					nameText.text = file.Name;
					sizeText.text = file.FileSize.ToString();
				}
				else
				{
					modelImage.sprite = noThumbnailImage;
				}
			}

			var selectLayoutAsInitial = PreferenceManager.Instance.SelectLayoutAsInitial;
			var hasSetLayoutAsInitial = false;
			
			if(animationIcon != null)
			{
				animationIcon.SetActive(false);
			}
			
			if(ungroupIcon != null)
			{
				ungroupIcon.SetActive(false);
			}
			
			if(outputIcon != null)
			{
				outputIcon.SetActive(false);
			}
			
			// dropDownIndex counts over every experience, and one is added because dropdown option
			// 0 is "Visualization". For example, with Snapshots second and _isSnapshotsDefault
			// set, defaultIndex becomes 2. The Snapshots check runs on every entry but the layout
			// check only on the first match, so whichever of them comes later in the array sets
			// the final value.
			if (file.Experiences != null && file.Experiences.Length > 0)
			{
				var experiences = AdditionalFileHelper.GetUserSelectableExperiences(file.Experiences).ToList();
				var dropDownIndex = 0;
				var defaultIndex = 0;
				
				foreach (var experience in file.Experiences)
				{
					if (_isSnapshotsDefault)
					{
						if (experience.Name == "Snapshots")
						{
							defaultIndex = dropDownIndex + 1; // offset due to the Visualization pad going first for file tallafen
						}
					}
					
					if (selectLayoutAsInitial && !hasSetLayoutAsInitial)
					{
						if(AdditionalFileHelper.IsLayoutTypeExperience(experience.Type))
						{
							defaultIndex = dropDownIndex + 1; // offset due to the Visualization pad going first for file tallafen
							hasSetLayoutAsInitial = true;
						}
					}
					
					if (!string.IsNullOrEmpty(experience.Type))
					{
						// Both sides are lowered, so "Animation", "animation" and "ANIMATION" all
						// show the icon.
						if (experience.Type.ToLower() == "Animation".ToLower())
						{
							if (animationIcon != null)
							{
								animationIcon.SetActive(true);
							}
						}
					}
					
					if (!string.IsNullOrEmpty(experience.Name))
					{
						// The ungroup icon also depends on the EnableUngroupStructure preference;
						// the name is compared without regard to case.
						if (PreferenceManager.Instance.EnableUngroupStructure)
						{
							if (experience.Name.ToLower() == "ungroup".ToLower())
							{
								if (ungroupIcon != null)
								{
									ungroupIcon.SetActive(true);
								}
							}
						}
					}

					dropDownIndex++;
				}
				
				if(experienceDropdown != null)
				{
					if(experiences.Count > 0)
					{
						// Option 0 is always "Visualization", followed by the names of the
						// user-selectable experiences. defaultIndex therefore counts from 1 for
						// real experiences.
						var options = new List<string>()
						              {
							              "Visualization"
						              };
						foreach(var experience in experiences)
						{
							options.Add(experience.Name);
						}
						
						experienceDropdown.ClearOptions();
						experienceDropdown.AddOptions(options);
						experienceDropdown.value = defaultIndex;
						experienceDropdown.gameObject.SetActive(false); // fixes assetdashboard issue
					}
					else
					{
						experienceDropdown.gameObject.SetActive(false);
					}
				}
				
				if(experienceCountTooltip != null)
				{
					// The tooltip shows only the user-selectable experiences, and it is hidden
					// when that count is zero.
					experienceCountTooltip.SetCountText(experiences.Count, "Experience");
					experienceCountTooltip.gameObject.SetActive(experiences.Count > 0);
				}
			}
			else
			{
				if(experienceDropdown != null)
				{
					experienceDropdown.gameObject.SetActive(false);
				}
				
				if(experienceCountTooltip != null)
				{
					experienceCountTooltip.gameObject.SetActive(false);	
				}
			}

			var userSelectableOutput = AdditionalFileHelper.GetUserSelectableOutputs(file.Outputs);
			if (userSelectableOutput != null && userSelectableOutput.Length > 0)
			{
				if(outputIcon != null)
				{
					outputIcon.SetActive(true);
				}
			}
			
			// Name and size stay visible only for the empty-Id case; in the other cases the
			// thumbnail stands alone.
			nameText.gameObject.SetActive(downloaded);
			sizeText.gameObject.SetActive(downloaded);
			// The folder name must be exactly "Common" for the common icon to show.
			commonIcon.SetActive(file.Folder == "Common");
			modelImage.enabled = true;
			SetInteractable(true);
			gameObject.SetActive(true);

			// Only the Main menu type watches a running download. When progress is in [0, 1), the
			// cached status and blocking panel are left to MonitorDownloadToCache. The linked view
			// model is activated first, because Unity cannot start a coroutine on an inactive
			// object.
			if (_cacheableDataListing != null)
			{
				bool downloadStatusFetched = true; 

				if(_linkedSelectModelVM.SelectModelMenuType == BaseSelectModelViewModel.MenuType.Main)
				{
					if (_cacheableDataListing.DownloadToCacheProgress >= 0f && _cacheableDataListing.DownloadToCacheProgress < 1f)
					{
						downloadStatusFetched = false;
						if (!_linkedSelectModelVM.gameObject.activeInHierarchy)
						{
							_linkedSelectModelVM.gameObject.EnsureActive();
						}
						_linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
					}
					else
					{
						_downloadToCacheProgressPanel.SetProgress(1f, true);
					}
				}
				if (downloadStatusFetched)
				{
					var fileIsCached = _cacheManager.GetFileCachedStatus(file);
					SetFileCachedStatus(fileIsCached);
					if(_blockingPanel != null)
					{
						_blockingPanel.SetPanelActiveState(false, "");
						// The panel is cleared first, then shown only when the entry has an Id,
						// the web client is disabled and the file is not cached. For example, an
						// offline, uncached model shows "Model not available in Cache", while an
						// online one is never blocked.
						if (file.Id != Guid.Empty && !WebClientManager.Instance.IsEnabled)
						{
							_blockingPanel.SetPanelActiveState(!fileIsCached, "Model" + $" not available in Cache");
						}
					}
				}
			}
			else
			{
				if (_downloadToCacheProgressPanel != null)
				{
					_downloadToCacheProgressPanel.SetProgress(1f, true);
				}
			}
		}

		/// <summary>
		/// Guide tiles show guideImage in place of the model thumbnail. This path uses guideImage,
		/// experienceDropdown and experienceCountTooltip without null checks, so those references
		/// must be assigned on any prefab that shows guides.
		/// </summary>
		private void SetGuide(ModelListingSelectable modelListingSelectable)
		{
			var productionLayoutFile = modelListingSelectable as Guide;
			_cacheableDataListing = productionLayoutFile;

			if (CanDownloadToCache)
			{
				_cachedIndicatorButton.gameObject.SetActive(true);
			}

			if (_cacheManager == null)
			{ 
				_cacheManager = Managers.Get<FileCacheManager>();
			}
			
			modelImage.color = Color.white;
			SetThumbnailBackingImageState(false);

			guideImage.enabled = true;
			modelImage.enabled = false;
			
			nameText.text = WebUtility.HtmlDecode(productionLayoutFile.Name);
			nameText.gameObject.SetActive(true);
			sizeText.text = string.Empty;
			sizeText.gameObject.SetActive(false);
			SetThumbnailBackingImageState( false);
			experienceDropdown.gameObject.SetActive(false);
			SetInteractable(true);
			commonIcon.SetActive(false);
			experienceCountTooltip.gameObject.SetActive(false);
			
			if (_cacheableDataListing != null)
			{
				bool downloadStatusFetched = true; 

				if(_linkedSelectModelVM.SelectModelMenuType == BaseSelectModelViewModel.MenuType.Main)
				{
					if (_cacheableDataListing.DownloadToCacheProgress >= 0f && _cacheableDataListing.DownloadToCacheProgress < 1f)
					{
						downloadStatusFetched = false;
						if (!_linkedSelectModelVM.gameObject.activeInHierarchy)
						{
							_linkedSelectModelVM.gameObject.EnsureActive();
						}
						_linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
					}
					else
					{
						_downloadToCacheProgressPanel.SetProgress(1f, true);
					}
				} 
				
				if (downloadStatusFetched)
				{
					var fileIsCached = _cacheManager.GetFileCachedStatus(productionLayoutFile);
					SetFileCachedStatus(fileIsCached);
					if (_blockingPanel != null)
					{
						_blockingPanel.SetPanelActiveState(false);
						// Guides check ProductionLayoutModelId instead of Id when deciding whether
						// to block offline.
						if (productionLayoutFile.ProductionLayoutModelId != Guid.Empty && 
						    !WebClientManager.Instance.IsEnabled)
						{
							_blockingPanel.SetPanelActiveState(!fileIsCached, "Guide" + $" not available in Cache");
						}
					}
				}
			}
			else
			{
				if (_downloadToCacheProgressPanel != null)
				{
					_downloadToCacheProgressPanel.SetProgress(1f, true);
				}
			}
		}
		
		/// <summary>
		/// Panoramic tiles use one fixed sprite and follow the same cache, progress and blocking
		/// steps as CAD files, with Id as the offline check.
		/// </summary>
		private void SetPanoramic(ModelListingSelectable modelListingSelectable)
		{
			var panoramicFile = modelListingSelectable as PanoramicFile;
			_cacheableDataListing = panoramicFile;

			if (CanDownloadToCache)
			{
				_cachedIndicatorButton.gameObject.SetActive(true);
			}
			
			if (_cacheManager == null)
			{ 
				_cacheManager = Managers.Get<FileCacheManager>();
			}
			
			modelImage.color = Color.white;
			modelImage.sprite = _panoramicImageSprite;
			commonIcon.SetActive(panoramicFile.Folder == "Common");
			modelImage.enabled = true;
			SetInteractable(true);
			gameObject.SetActive(true);
			
			if (_cacheableDataListing != null)
			{
				bool downloadStatusFetched = true; 

				if(_linkedSelectModelVM.SelectModelMenuType == BaseSelectModelViewModel.MenuType.Main)
				{
					if (_cacheableDataListing.DownloadToCacheProgress >= 0f && _cacheableDataListing.DownloadToCacheProgress < 1f)
					{
						downloadStatusFetched = false;
						if (!_linkedSelectModelVM.gameObject.activeInHierarchy)
						{
							_linkedSelectModelVM.gameObject.EnsureActive();
						}
						_linkedSelectModelVM.StartCoroutine(MonitorDownloadToCache());
					}
					else
					{
						_downloadToCacheProgressPanel.SetProgress(1f, true);
					}
				} 
				
				if (downloadStatusFetched)
				{
					var fileIsCached = _cacheManager.GetFileCachedStatus(panoramicFile);
					SetFileCachedStatus(fileIsCached);
					if (_blockingPanel != null)
					{
						_blockingPanel.SetPanelActiveState(false);
						if (panoramicFile.Id != Guid.Empty && 
						    !WebClientManager.Instance.IsEnabled)
						{
							_blockingPanel.SetPanelActiveState(!fileIsCached, "Panoramic" + $" not available in Cache");
						}
					}
				}
			}
			else
			{
				if (_downloadToCacheProgressPanel != null)
				{
					_downloadToCacheProgressPanel.SetProgress(1f, true);
				}
			}
		}

		/// <summary>
		/// Keeps IsCached and the indicator button in step; every cached-state change in this class
		/// goes through here.
		/// </summary>
		private void SetFileCachedStatus(bool fileIsCached)
		{
			IsCached = fileIsCached;

			if (CanDownloadToCache)
			{
				_cachedIndicatorButton.SetFileCachedStatus(IsCached);
			}
		}

		/// <summary>
		/// The backing sprite is assigned only when the image is turned on; turning it off leaves
		/// the last sprite in place.
		/// </summary>
		private void SetThumbnailBackingImageState(bool active)
		{
			thumbnailBackingImage.gameObject.SetActive(active);
			if (active)
			{
				thumbnailBackingImage.sprite = thumbnailBackingSprite;
			}
		}
		
		/// <summary>
		/// A ButtonBehaviour, when assigned, takes priority, and the plain Button is then left
		/// unchanged.
		/// </summary>
		private void SetInteractable(bool interactable)
		{
			if (_buttonBehaviour != null)
			{
				_buttonBehaviour.interactable = interactable;
			}
			else if (_button != null)
			{
				_button.interactable = interactable;
			}
		}
		
		/// <summary>
		/// Finds the Button and, only when caching is allowed, hooks the indicator's download and
		/// delete actions to this tile. Deactivate does nothing until this has run.
		/// </summary>
		private void Initialize()
		{
			_button = GetComponent<Button>();
			
			if (CanDownloadToCache)
			{
				_cachedIndicatorButton.SetActions(DownloadModelToCache, DeleteModelFromCache);  
			}
			
			_initialized = true;
		}
		
		/// <summary>
		/// Skips the setup when SetFile has already run it on an object that was still inactive.
		/// </summary>
		protected virtual void Awake()
		{
			if (!_initialized)
			{
				Initialize();
			}
		}
	}
}
