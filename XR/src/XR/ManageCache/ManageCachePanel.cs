using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace XR.ManageCache
{
    /// <summary>
    /// This panel lists the files of one server cache, with sorting, name filtering, cache
    /// switching and clearing. SetupManageCachePanel must run before the other public methods,
    /// since they rely on the cache manager and the current cache.
    /// </summary>
    public class ManageCachePanel : MonoBehaviour
    {
        /// <summary>
        /// This holds the unfiltered contents of the current cache. Filtering works on a separate
        /// list built from it.
        /// </summary>
        private List<CachedFile> _cachedFiles = new List<CachedFile>();
        [SerializeField]
        private Transform _rowParent = default;
        [SerializeField]
        private Sprite _modelNoThumbnailIcon = default;
        [SerializeField]
        private Sprite _scanNoThumbnailIcon = default;
        [SerializeField]
        private QuestionDialogViewModel _questionViewModel = default;
        [SerializeField]
        private ErrorPanelViewModel _errorPanelViewModel = default;

        public Sprite ModelNoThumbnailIcon
        {
            get { return _modelNoThumbnailIcon; }
        }

        public Sprite ScanNoThumbnailIcon
        {
            get { return _scanNoThumbnailIcon; }
        }

        [SerializeField]
        private GameObject _inCacheMessagePanel = default;
        [SerializeField]
        private TextMeshProUGUI _inCacheMessageText = default;

        [Header("Cached File Rows")]
        [SerializeField]
        private DataCachedFileRow _dataCachedFileRowPrefab = default;
        [SerializeField]
        private ModelCachedFileRow _modelCachedFileRowPrefab = default;
        [SerializeField]
        private ExperienceCachedFileRow _experienceCachedFileRowPrefab = default;
        [SerializeField]
        private OutputCachedFileRow _outputCachedFileRowPrefab = default;
        [SerializeField]
        private MiscellaneousCachedFileRow _miscellaneousCachedFileRowPrefab = default;
        [SerializeField]
        private ScanCachedFileRow _scanCachedFileRowPrefab = default;

        [Header("Sorting & Filtering")]
        [SerializeField]
        private SortButton _sortNameButton = default;
        [SerializeField]
        private SortButton _sortDateButton = default;
        [SerializeField]
        private SortButton _sortSizeButton = default;
        [SerializeField]
        private TMP_InputField _filterTextInputField = default;

        private bool _hasViewableFiles = true;
        [Header("Server Cache Selection")]
        [SerializeField]
        private TextMeshProUGUI _currentCacheText = default;
        [SerializeField]
        private ButtonBehaviour _cacheSelectionButtonBehaviour = default;
        [SerializeField]
        private TooltipBehaviour _cacheSelectionTooltip = default;
        [SerializeField]
        private CacheSelectionPanel _cacheSelectionPanel = default;

        private SortType _currentSortType;
        private FileCacheManager _fileCacheManager;
        private ServerCacheHandler _currentCache;
        /// <summary>
        /// These are caches that still hold files. Entries are removed as caches are found empty or
        /// cleared.
        /// </summary>
        private List<ServerCacheHandler> _allCachesWithContent;

        /// <summary>
        /// Will remove all current entries from the manage cache panel
        /// Also sets flag that the panel is not prepared to be populated
        /// </summary>
        private void ClearManageCachePanel()
        {
            // Destroy is deferred until the end of the frame, so the children can be enumerated
            // while each is queued for removal. The old rows are still children during the rest of
            // this frame.
            foreach (Transform row in _rowParent.transform)
            {
                Destroy(row.gameObject);
            }
            // This stays false until a populate finds files. While it is false, SortListings
            // leaves the message panel alone, so the empty-cache message is not replaced by the
            // filter message.
            _hasViewableFiles = false;
        }

        /// <summary>
        /// Populates the manage cache panel with all the current rows, sorted in the current order
        /// </summary>
        private void PopulateManageCachePanel(SortType sortType)
        {
            // Clearing first resets _hasViewableFiles. This has to happen before the count check so
            // that an empty cache keeps its message through the sort below.
            ClearManageCachePanel();
            if (_cachedFiles.Count == 0)
            {
                DisplayCacheEmptyMessage();
            }
            else
            {
                _hasViewableFiles = true;
            }
            foreach (CachedFile file in SortListings(sortType))
            {
                BaseCachedFileRow row = Instantiate(GetRowPrefabForType(file.FileType), _rowParent);
                row.SetLinkedFile(file, this);
            }
        }

        private BaseCachedFileRow GetRowPrefabForType(CachedFile.CachedFileType type)
        {
            switch (type)
            {
                case CachedFile.CachedFileType.Data:
                    return _dataCachedFileRowPrefab;
                case CachedFile.CachedFileType.Miscellaneous:
                    return _miscellaneousCachedFileRowPrefab;
                case CachedFile.CachedFileType.Model:
                    return _modelCachedFileRowPrefab;
                case CachedFile.CachedFileType.Experience:
                // Guide and Panoramic entries share the experience row prefab.
                case CachedFile.CachedFileType.Guide:
                case CachedFile.CachedFileType.Panoramic:
                    return _experienceCachedFileRowPrefab;
                case CachedFile.CachedFileType.Output:
                    return _outputCachedFileRowPrefab;
                case CachedFile.CachedFileType.Scan:
                    return _scanCachedFileRowPrefab;
                default:
                    // Any type without a case gets a null prefab.
                    Debug.LogError("Fell through switch statement for GetRowPrefabForType, returning null");
                    return null;
            }
        }

        /// <summary>
        /// Sorts the current displayed list of files. If the list is empty it displays a message informing users.
        /// Also sets the current sorting type for future filter sorting.
        /// </summary>
        /// <param name="sortType"></param>
        /// <returns>the sorted list of cached files</returns>
        private List<CachedFile> SortListings(SortType sortType)
        {
            // Stored so that filter changes and cache switches repopulate with the last chosen
            // order.
            _currentSortType = sortType;
            List<CachedFile> filteredResults;
            if (!String.IsNullOrEmpty(_filterTextInputField.text))
            {
                filteredResults = FilterListings();
            }
            else
            {
                // With no filter, this is the backing list itself, so the sort below reorders
                // _cachedFiles in place. With a filter, only the new filtered copy is sorted.
                filteredResults = _cachedFiles;
            }
            if (filteredResults.Count > 0)
            {
                // The message panel is touched only when the cache has files. An empty cache keeps
                // the message set by DisplayCacheEmptyMessage.
                if (_hasViewableFiles)
                {
                    _inCacheMessagePanel.SetActive(false);
                }
                switch (sortType)
                {
                    case SortType.NameAsc:
                        filteredResults.Sort((x, y) => x.FileName.CompareTo(y.FileName));
                        break;
                    case SortType.NameDes:
                        // Negating the comparison reverses the order, giving descending results
                        // without a second comparer.
                        filteredResults.Sort((x, y) => -x.FileName.CompareTo(y.FileName));
                        break;
                    case SortType.DateAsc:
                        filteredResults.Sort((x, y) => x.DateCreated.CompareTo(y.DateCreated));
                        break;
                    case SortType.DateDes:
                        filteredResults.Sort((x, y) => -x.DateCreated.CompareTo(y.DateCreated));
                        break;
                    case SortType.SizeAsc:
                        filteredResults.Sort((x, y) => x.FileSize.CompareTo(y.FileSize));
                        break;
                    case SortType.SizeDes:
                        filteredResults.Sort((x, y) => -x.FileSize.CompareTo(y.FileSize));
                        break;
                    default:
                        break;
                }
            }
            else
            {
                if (_hasViewableFiles)
                {
                    _inCacheMessagePanel.SetActive(true);
                    _inCacheMessageText.SetText("No files in the cache containing this filter text.");
                }
            }
            return filteredResults;
        }

        /// <summary>
        /// Returns a list of cachedFiles that contain the file name in the text input field
        /// </summary>
        private List<CachedFile> FilterListings()
        {
            List<CachedFile> results = new List<CachedFile>();
            foreach (CachedFile file in _cachedFiles)
            {
                // Both sides are lowered, so the match ignores case. For example, "Scan" matches a
                // file named "myscan.obj". ToLower uses the current culture.
                if (file.FileName.ToLower().Contains(_filterTextInputField.text.ToLower()))
                {
                    results.Add(file);
                }
            }
            return results;
        }

        /// <summary>
        /// Sets 'Size Descending' as the initial sort type.
        /// </summary>
        private void InitialiseSortButtons()
        {
            // Go for 'size desending' as it's the default way we like to see them and is only really for first time use, so there's less that could go wrong 
            _sortSizeButton.SetInitialSelectedSortButton(true);
            // Only the size button is shown as selected, which matches the initial SizeDes order.
            _sortDateButton.SetButtonUnselected();
            _sortNameButton.SetButtonUnselected();
        }

        /// <summary>
        /// Callback when a different server cache has been selected.
        /// Updates the UI to display the new information.
        /// </summary>
        private void OnServerCacheSelected(ServerCacheHandler serverCacheHandler)
        {
            _currentCache = serverCacheHandler;
            _cachedFiles = _currentCache.GetListOfAllCachedFiles();
            PopulateManageCachePanel(_currentSortType);
            _cacheSelectionPanel.CloseSelectionPanel();
            _currentCacheText.text = _currentCache.ServerName;
            // A cache that turns out to be empty once selected is dropped, so the selection button
            // stops counting it.
            if (_cachedFiles.Count == 0)
            {
                if (_allCachesWithContent.Contains(serverCacheHandler))
                {
                    _allCachesWithContent.Remove(serverCacheHandler);
                }
            }
            SetCacheSelectButtonState();
        }

        /// <summary>
        /// Callback when a different server cach has been cleared
        /// </summary>
        private void OnServerCacheCleared(ServerCacheHandler serverCacheHandler)
        {
            _fileCacheManager.ClearServerCache(serverCacheHandler);
            if (_allCachesWithContent.Contains(serverCacheHandler))
            {
                _allCachesWithContent.Remove(serverCacheHandler);
            }
            // Caches are matched by ServerID rather than by reference, so a handler instance from
            // the selection list still matches the current cache.
            if (_currentCache.ServerID == serverCacheHandler.ServerID)
            {
                _cachedFiles = new List<CachedFile>();
                ClearManageCachePanel();
                DisplayCacheEmptyMessage();
            }
            SetCacheSelectButtonState();
        }

        /// <summary>
        /// Sets the state of the cache selection button
        /// </summary>
        private void SetCacheSelectButtonState()
        {
            string tooltip = "";
            // The button is enabled only when there is another cache to switch to. For example,
            // with a list of [A] and current cache A it is disabled; with [B] and current A, or
            // with [A, B], it is enabled. A null list disables it.
            bool interactable = _allCachesWithContent != null && (_allCachesWithContent.Count > 1 || (_allCachesWithContent.Count == 1 && _allCachesWithContent[0].ServerID != _currentCache.ServerID));
            if (interactable)
            {
                tooltip += "Multiple server cache entries detected, click to open cache selection panel";
            }
            // This reads _currentCache.ServerName, so a current cache must already be set.
            _cacheSelectionTooltip.SetTooltip("Current Server Cache '" + _currentCache.ServerName + "'", tooltip);
            _cacheSelectionButtonBehaviour.interactable = interactable;
        }

        /// <summary>
        /// Sets the message to indicate that the current server cache contains no data
        /// </summary>
        private void DisplayCacheEmptyMessage()
        {
            _inCacheMessagePanel.SetActive(true);
            _inCacheMessageText.SetText("No cached data associated with " + _currentCache.ServerName);
        }

        #region Public Methods

        /// <summary>
        /// Sets size descending as our initial sort order, and populates the manage cache panel with all the current files in the cache
        /// </summary>
        public void SetupManageCachePanel()
        {
            _fileCacheManager = Managers.Get<FileCacheManager>();
            if (_fileCacheManager.IsOldCacheSystemDetected)
            {
                // The old cache is cleared only on Yes. No passes a null callback and leaves the
                // files in place.
                _questionViewModel.Show("Old cache system detected. This is no longer usable in this version of the application. Do you wish to clear the old cache files?", QuestionDialogViewModel.Buttons.YesNo,
                    () =>
                    {
                        _fileCacheManager.ClearOldCacheSystem();
                    }, null
                );
            }
            // This must be assigned before OnServerCacheSelected, which reads it through Contains
            // and SetCacheSelectButtonState.
            _allCachesWithContent = _fileCacheManager.AllCachesWithContent;
            // This is set before the first populate, which sorts with _currentSortType.
            _currentSortType = SortType.SizeDes;
            OnServerCacheSelected(_fileCacheManager.CurrentServerCache);
            InitialiseSortButtons();
        }

        /// <summary>
        /// Set whether the panel is visible or not
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            gameObject.SetActive(enabled);
        }

        /// <summary>
        /// Callback for when size sort button has been pressed
        /// </summary>
        public void OnSortSizeButtonPressed()
        {
            _sortSizeButton.OnSortButtonPressed();
            _sortDateButton.SetButtonUnselected();
            _sortNameButton.SetButtonUnselected();
            // The direction is read after OnSortButtonPressed, so the row order follows the
            // button's new state.
            PopulateManageCachePanel(_sortSizeButton.SortDescending ? SortType.SizeDes : SortType.SizeAsc);
        }

        /// <summary>
        /// Callback for when date sort button has been pressed
        /// </summary>
        public void OnSortDateButtonPressed()
        {
            _sortDateButton.OnSortButtonPressed();
            _sortSizeButton.SetButtonUnselected();
            _sortNameButton.SetButtonUnselected();
            PopulateManageCachePanel(_sortDateButton.SortDescending ? SortType.DateDes : SortType.DateAsc);
        }

        /// <summary>
        /// Callback for when name sort button has been pressed
        /// </summary>
        public void OnSortNameButtonPressed()
        {
            _sortNameButton.OnSortButtonPressed();
            _sortSizeButton.SetButtonUnselected();
            _sortDateButton.SetButtonUnselected();
            PopulateManageCachePanel(_sortNameButton.SortDescending ? SortType.NameDes : SortType.NameAsc);
        }

        /// <summary>
        /// Callback for when use clicks the clear current cache button
        /// </summary>
        public void ClearCacheButtonClicked()
        {
            _fileCacheManager.ClearServerCache(_currentCache);
            _cachedFiles = new List<CachedFile>();
            ClearManageCachePanel();
            DisplayCacheEmptyMessage();
            // List.Remove returns false rather than throwing when the cache is already absent.
            _allCachesWithContent.Remove(_currentCache);
            SetCacheSelectButtonState();
        }

        /// <summary>
        /// Callback for when the filter text has changed
        /// </summary>
        public void OnFilterTextChanged()
        {
            PopulateManageCachePanel(_currentSortType);
        }

        /// <summary>
        /// Clears the filter text from the input field
        /// </summary>
        public void ClearFilterText()
        {
            _filterTextInputField.text = string.Empty;
            PopulateManageCachePanel(_currentSortType);
            _inCacheMessagePanel.SetActive(false);
        }

        /// <summary>
        /// Shows the server cache selection panel
        /// </summary>
        public void ShowServerCacheSelection()
        {
            _cacheSelectionPanel.ShowCacheListing(_allCachesWithContent, OnServerCacheSelected, OnServerCacheCleared);
        }

        /// <summary>
        /// Deletes a cached file from the current row of the manage cache panel
        /// </summary>
        /// <param name="filePath">the path of the file being deleted</param>
        public void DeleteCachedFile(string filePath)
        {
            // Only the first entry with a matching path is removed. The break is required because
            // removing from a list inside its foreach would throw on the next iteration.
            foreach (CachedFile file in _cachedFiles)
            {
                if (file.FilePath.Equals(filePath))
                {
                    _cachedFiles.Remove(file);
                    break;
                }
            }
        }

        /// <summary>
        /// Deltes a cached entry from the current server cache display
        /// </summary>
        /// <param name="cachedFile">Cached file to be deleted</param>
        public void DeleteCachedEntry(CachedFile cachedFile)
        {
            if (_cachedFiles.Contains(cachedFile))
            {
                _cachedFiles.Remove(cachedFile);
            }
            // Once the last entry is removed, the current cache no longer counts as having content
            // for the selection button.
            if (_cachedFiles.Count == 0 && _allCachesWithContent.Contains(_currentCache))
            {
                _allCachesWithContent.Remove(_currentCache);
            }
        }

        #endregion Public Methods
    }
}
