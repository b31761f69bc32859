using System.Collections;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.ManageCache;
using XR.Utility;

namespace XR.ModelSelect
{
  /// <summary>
  /// One row in the experience list: shows name, date and icon, gates access on licence or cache
  /// state, and drives cache download and removal.
  /// </summary>
  public class ExperienceSelectionButton : MonoBehaviour
  {
    //---Linked UI Components---
    [SerializeField] protected Image _experienceIcon = null;
    [SerializeField] protected TextMeshProUGUI _experienceNameText = null;
    [SerializeField] protected TextMeshProUGUI _experienceDateText = null;
    [SerializeField] protected FileSelectBlockingPanel _blockingPanel = null;
    [SerializeField] private ProgressPanelViewModel _downloadProgressPanel = null;

    [SerializeField] private FileCacheStatusIndicatorButton _cachedIndicatorButton = null;

    private bool _isCached = false;

    //---Classes---
    ///-Linked SelectedModelOverlay class
    protected SelectedModelOverlay _selectedModelOverlay;
    ///-Linked experience listing at display time
    private Experience _linkedExperience;
    private ICacheableData _cacheableDataListing;
    private ModelButtonViewModel _linkedModelButton;
    private FileCacheManager _cacheManager;

    //---Functions---
    ///-Initialises the experience file button
    ///-Sets parent SelectModelOverlay
    ///-Sets onClickAction on ExperienceSelectButton component
    ///-CALLED EXTERNALLY
    public void Initialise(SelectedModelOverlay selectedModelOverlay, FileCacheManager cacheManager, ModelButtonViewModel modelButtonViewModel)
    {
      _selectedModelOverlay = selectedModelOverlay;
      _cacheManager = cacheManager;
      _linkedModelButton = modelButtonViewModel;
      // The indicator button gets download and delete callbacks directly, separate from
      // OnCachedIndicatorButtonPressed.
      _cachedIndicatorButton.SetActions(DownloadLinkedExperienceToCache, DeleteLinkedExperienceFromCache);
    }

    ///-Sets the file being displayed with this button
    ///-Updates UI components to display file information
    ///-CALLED EXTERNALLY
    public void LinkExperience(Experience experience, CADFile linkedCADFile)
    {
      _linkedExperience = experience;
      _cacheableDataListing = _linkedExperience;

      _experienceIcon.sprite = AdditionalFileHelper.Instance.GetSpriteForExperience(experience);
      _experienceNameText.text = experience.Name;
      _experienceDateText.text = experience.ModifiedDate.ToDateTimeText();

      // Cache status is set before the blocking check because the offline branch reads _isCached.
      SetFileCachedStatus(_cacheManager.GetExperienceCachedStatus(experience, linkedCADFile));
      // Online, access depends on the licence for the experience type; offline, only cached
      // experiences can be opened.
      if (WebClientManager.Instance.IsEnabled)
      {
        //Check if the user has the correct licence to access this file
        EFeatureType featureType = BaseLicensingManager.Instance.GetFeatureFromFeatureString(experience.Type);
        if (!BaseLicensingManager.Instance.CheckUserFeatureAvailable(featureType))
        {
          _blockingPanel.SetPanelActiveState(true, "User not licensed for " + BaseLicensingManager.Instance.GetFeatureNameFromFeatureType(featureType));
        }
        else
        {
          _blockingPanel.SetPanelActiveState(false, "");
        }
      }
      else
      {
        _blockingPanel.SetPanelActiveState(!_isCached, "Experience not available in Cache");
      }

      gameObject.SetActive(true);
    }

    ///-Removes file being displayed with this button
    ///-Updates UI components to hide data of file
    ///-CALLED INTERUNALLY
    ///-CALLED EXTERNALLY
    public void UnlinkExperience()
    {
      _linkedExperience = null;
      _experienceNameText.text = "";
      _experienceDateText.text = "";
      gameObject.SetActive(false);
    }

    ///-On File button pressed, opens file selected
    ///-CALLED EXTERNALLY
    public void OnExperienceSelectionButtonPressed()
    {
      _selectedModelOverlay.OnExperienceSelected(_linkedExperience);
    }

    public void OnCachedIndicatorButtonPressed()
    {
      // A cached item is deleted from the cache and an uncached one downloaded, as the indicator
      // button itself does.
      if (_isCached)
      {
        DeleteLinkedExperienceFromCache();
        return;
      }

      DownloadLinkedExperienceToCache();
    }

    private void DownloadLinkedExperienceToCache()
    {
      if (_cacheableDataListing == null)
      {
        return;
      }

      // Progress in [0, 1) means a download is already running, so a second request is ignored.
      if (_cacheableDataListing.DownloadToCacheProgress >= 0.0f && _cacheableDataListing.DownloadToCacheProgress < 1.0f)
      {
        return;
      }

      _cacheableDataListing.DownloadToCache();
      StartCoroutine(MonitorDownloadToCache());

      // Blocks the main thread in 10 ms steps until the download reports progress other than -1;
      // the coroutine started above cannot advance until this returns.
      while (_cacheableDataListing.DownloadToCacheProgress == -1)
      {
        Thread.Sleep(10);
      }
    }

    private void DeleteLinkedExperienceFromCache()
    {
      if (_cacheableDataListing == null)
      {
        return;
      }

      _cacheableDataListing.RemoveFromCache();
      SetFileCachedStatus(false);
    }

    public IEnumerator MonitorDownloadToCache()
    {
      if (_cacheableDataListing == null)
      {
        yield break;
      }

      // A progress of exactly 1 means the item is already fully cached, so there is nothing to
      // monitor.
      if (_cacheableDataListing.DownloadToCacheProgress == 1)
      {
        yield break;
      }

      // Waits one frame so the first progress read comes after the download has started.
      yield return null;

      while (_cacheableDataListing != null)
      {
        if (_cacheableDataListing.DownloadToCacheProgress >= 0.0f && _cacheableDataListing.DownloadToCacheProgress < 1.0f)
        {
          _downloadProgressPanel.gameObject.SetActive(true);
          _downloadProgressPanel.SetProgress(_cacheableDataListing.DownloadToCacheProgress, false);
        }
        else
        {
          // Any progress outside [0, 1) ends monitoring; only a progress of 1 marks the row cached.
          break;
        }

        yield return null;
      }

      _downloadProgressPanel.SetProgress(1, false);
      // A progress below 1 (-1) reports a download that failed, or a row linked meanwhile to an
      // experience not in the cache; the row then stays uncached.
      if (_cacheableDataListing == null || _cacheableDataListing.DownloadToCacheProgress < 1)
      {
        yield break;
      }
      SetFileCachedStatus(true);

      // The parent model row is refreshed so its own cached indicator can reflect the new
      // experience state.
      if (_linkedModelButton != null)
      {
        _linkedModelButton.UpdateCADFileCachedStatus();
      }
    }

    private void SetFileCachedStatus(bool fileIsCached)
    {
      _isCached = fileIsCached;
      _cachedIndicatorButton.SetFileCachedStatus(_isCached);
    }
  }
}
