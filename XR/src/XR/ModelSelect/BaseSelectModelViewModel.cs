/*
 * Drives a model-selection menu: it asks ListingManager for listing entries, shows one page of
 * them on a fixed set of child buttons, and raises ModelSelected when a tile is chosen. A page
 * comes from one of two sources. Either the whole filtered listing is held in memory and sliced at
 * _pageOffset, or a single page is requested asynchronously from the server through a page query.
 * Toggle, sort, filter and page handlers change _listingFilterOptions or _dataViewMode, pass the
 * change to ListingManager, reset the offset and call RefreshSelectableListing, which leads to
 * UpdateModelButtons. Awake builds the button arrays and hooks cache events before the first
 * listing; OnEnable and Show sync state again, and OnDisable saves the main menu's toggle choices
 * to ApplicationManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Utility;
using Debug = UnityEngine.Debug;
using Solrelia.PointClouds;
using DalriRa;

namespace XR.ModelSelect
{
    /// <summary>
    /// Show, Close, UpdateModelButtons and the tile handlers are virtual, and Awake and Start are
    /// protected virtual. An override of Awake that skips the base leaves the button arrays null,
    /// and UpdateModelButtons then returns before it touches any button.
    /// </summary>
    public class BaseSelectModelViewModel : MonoBehaviour
    {
        #region Member Variables

        /// <summary>
        /// Main and Layout decide which error display is used, which toggle choices are saved, and
        /// the starting view mode in Awake. None matches no case in Awake's switch.
        /// </summary>
        public enum MenuType { Main, Layout, None }

        [Serializable]
        public enum ModelsViewType { Models, Guides, Panoramic, Experiences }

        /// <summary>
        /// Start uses this to choose Libraries or CADFiles as the starting view, and to hide the
        /// projects toggle for LibraryFiles.
        /// </summary>
        protected enum SelectMode { ModelFiles, LibraryFiles }

        /// <summary>
        /// One entry per display-mode choice. Toggle is switched off when that mode is left,
        /// ToggleObject hides the current mode's own option in the menu, and Image and Text are
        /// copied into the dropdown header.
        /// </summary>
        [Serializable]
        private struct ViewModeGraphicsStruct
        {
            public Toggle Toggle;
            public GameObject ToggleObject;
            public Image Image;
            public TextMeshProUGUI Text;
        }

        [SerializeField] protected BaseSelectModelViewModel.SelectMode selectMode = SelectMode.ModelFiles;

        [SerializeField] protected MenuType selectModelMenuType = MenuType.None;

        [Header("Options")]
        [SerializeField] private string closeButtonString = "Home";

        /// <summary>
        /// Current listing category. It picks the page size, whether paged mode and the cached
        /// toggle are allowed, and how a tile selection is handled. Awake and then Start overwrite
        /// the serialized value.
        /// </summary>
        [SerializeField] protected EDataViewMode _dataViewMode;
        [SerializeField] private SelectedModelOverlay _selectedModelOverlay = default;
        [SerializeField] private GameObject backButton = default;
        [SerializeField] private LayoutSelectOutput _layoutOutputSelectOverlay = default;
        /// <summary>
        /// Both page buttons have their interactable state recomputed on every UpdateModelButtons
        /// call.
        /// </summary>
        [SerializeField] protected ButtonBehaviour pageUp = default;
        [SerializeField] protected ButtonBehaviour pageDown = default;
        [SerializeField] protected ButtonBehaviour _refreshButton = default;
        [SerializeField] private Toggle cachedOnlyToggle = default;
        [SerializeField] private Toggle projectsToggle = default;
        [SerializeField] private Toggle commonToggle = default;
        [SerializeField] private Toggle componentToggle = default;
        [SerializeField] private TextMeshProUGUI closeButtonText = default;
        [SerializeField] private TextMeshProUGUI statusText = default;
        /// <summary>
        /// Receives the cache path and the file when a tile is picked in the Points view.
        /// </summary>
        [SerializeField] private PointCloudReadManager ptsReader = default;
        [SerializeField] private GameObject projectPanel = default;
        [SerializeField] private TextMeshProUGUI projectText = default;
        [SerializeField] private TextMeshProUGUI _fullProjectText = default;
        [SerializeField] private TextMeshProUGUI pageText = default;
        /// <summary>
        /// Every child must carry a ModelButtonViewModel, and the number of children sets the page
        /// size.
        /// </summary>
        [SerializeField] private Transform modelContainer = default;
        /// <summary>
        /// Optional. When it is null, the experience page size stays 0 and _experienceButtonVMs
        /// stays null.
        /// </summary>
        [SerializeField] private Transform _experienceContainer = default;
        /// <summary>
        /// Shown while an asynchronous page request is outstanding and hidden when it completes or
        /// is cancelled.
        /// </summary>
        [SerializeField] private CircularProgressDisplay _pagedListingProgressIndicator = default;

        [Header("Sorting")]
        [SerializeField] private SortButton _sortNameButton = default;
        [SerializeField] private SortButton _sortDateButton = default;
        [SerializeField] private SortButton _sortSizeButton = default;

        [SerializeField] protected TMP_InputField filterTextInputField = default;
        [SerializeField] private Toggle filterToggle = default;
        [Header("Layout Height Offset")]
        [SerializeField] private Toggle layoutHeightOffsetToggle = default;

        [Header("Caldedor")]
        [SerializeField] private CaldedorManager _caldedorManager = default;
        [SerializeField] private GameObject _caldedorProjectBlockingPanel;

        [Header("Model View Type Buttons")]
        [SerializeField] private GameObject _displayModeTypeMenu = default;
        [SerializeField] private Image _displayModeImage = default;
        [SerializeField] private TextMeshProUGUI _displayModeText = default;
        [SerializeField] private RectTransform _displayModeMenu = default;
        [SerializeField] private RectTransform _displayModeBacking = default;
        [SerializeField] private RectTransform _displayModeSelectables = default;
        [Header("Display Mode Type Structs")]
        [SerializeField] private ViewModeGraphicsStruct _modelTypeStruct = default;
        [SerializeField] private ViewModeGraphicsStruct _guidesTypeStruct = default;
        [SerializeField] private ViewModeGraphicsStruct _panoramicTypeStruct = default;
        [SerializeField] private ViewModeGraphicsStruct _experiencesTypeStruct = default;
        [SerializeField] private ViewModeGraphicsStruct _caldedorTypeStruct = default;

        private string _currentProjectName = string.Empty;
        private bool _isFiltering = true;
        /// <summary>
        /// Filled in Awake in child order. Button i shows entry i of the current page.
        /// </summary>
        protected ModelButtonViewModel[] _modelButtonVMs = default;
        protected ExperienceButtonViewModel[] _experienceButtonVMs = default;
        /// <summary>
        /// Index of the first entry on the shown page, counted in entries rather than pages, so it
        /// moves in steps of the page size. In paged mode it is also sent to the server in the
        /// query.
        /// </summary>
        protected int _pageOffset = default;
        /// <summary>
        /// Entries per page, equal to the number of model buttons. It is not a count of pages.
        /// </summary>
        protected int _pageCount = default;
        protected int _experiencePageCount = default;
        /// <summary>
        /// Set when a server page is requested, and cleared when the full in-memory listing is
        /// taken instead.
        /// </summary>
        protected bool _usingPagedMode = default;
        /// <summary>
        /// Last page returned by the server. It is not cleared when the view leaves paged mode, so
        /// every reader checks _usingPagedMode first.
        /// </summary>
        protected ListingPageResult _currentListingPageResult = default;

        private LicensingManager _licensingManager = default;
        private SelectableListingFilterOptions _listingFilterOptions = default;
        /// <summary>
        /// 100 × 1024 × 1024 = 104,857,600 bytes. TileSelected asks for confirmation only for files
        /// strictly larger than this.
        /// </summary>
        private const long LARGE_FILE_SIZE = 100 * 1024 * 1024;
        /// <summary>
        /// Stays unset until SetCloseAction is called; until then Close does nothing.
        /// </summary>
        private Action _closeAction = default;
        /// <summary>
        /// Folder that is currently open, or null at the top level. It hides date sorting at the
        /// top of Libraries and selects the library-components query in
        /// GetPageQueryFromCurrentOptions.
        /// </summary>
        private ProjectFolder _currentProjectFolder = default;
        private SortType _sortType = default;
        private bool _isViewingGuides = default;
        private bool _isViewingPanoramics = default;
        /// <summary>
        /// While true, SetCaldedorAddComponentToggleVisibilityState keeps the Caldedor toggle
        /// hidden.
        /// </summary>
        private bool _isViewingCaldedorProjects = default;
        /// <summary>
        /// Starts as Models. ChangeDisplayingModelsView compares against it so that picking the
        /// current type does nothing.
        /// </summary>
        private ModelsViewType _currentViewType = default;
        private FileCacheManager _cacheManager = default;
        private ListingManager _listingManager = default;
        /// <summary>
        /// Outside paged mode this holds the whole filtered listing. In paged mode it holds only
        /// the selectables of the current server page, set in RequestCurrentListingPageComplete.
        /// </summary>
        private ModelListingSelectable[] _currentSelection = default;
        /// <summary>
        /// Filled on first use in RefreshDataError from the display that matches the menu type.
        /// </summary>
        private IErrorDisplay _errorDisplay = default;

        /// <summary>
        /// Arguments are the file, an experience that may be null, a flag and a callback. Every
        /// raise in this class passes true and null for the last two. Listeners must be attached
        /// before any tile is selected, because the raise sites call Invoke directly.
        /// </summary>
        public event Action<CADFile, Experience, bool, Action<Transform>> ModelSelected = default;

        public event Action ExitScene = default;

        public bool LoadSceneryAsComponent => componentToggle.isOn;

        public bool ShowCachedFilesOnly => cachedOnlyToggle.isOn;
        public bool UseLayoutHeightOffset => layoutHeightOffsetToggle.isOn;

        public MenuType SelectModelMenuType => selectModelMenuType;
        /// <summary>
        /// In paged mode the page result counts as valid when it holds at least one selectable.
        /// Otherwise the check falls through to the in-memory selection. Once a page arrives, both
        /// checks look at the same array.
        /// </summary>
        public bool SelectionValid
        {
            get
            {
                if (_usingPagedMode)
                {
                    if (_currentListingPageResult != null &&
                        _currentListingPageResult.Selectables != null &&
                        _currentListingPageResult.Selectables.Length != 0)
                    {
                        return true;
                    }
                }

                if (_currentSelection != null && _currentSelection.Length != 0)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Paged mode adds the server's entry total to the folder count from the query: for
        /// example, 40 files and 3 folders give 43. Otherwise it is the length of the in-memory
        /// listing. This value supplies the "of N" part of the page text.
        /// </summary>
        public int SelectablesTotalCount
        {
            get
            {
                if (_usingPagedMode && _currentListingPageResult != null)
                {
                    return _currentListingPageResult.TotalCount + _currentListingPageResult.Query.ImmediateFolderCount;
                }

                return _currentSelection == null ?
                    0 :
                    _currentSelection.Length;
            }
        }

        public bool UsingPagedMode => _usingPagedMode;
        /// <summary>
        /// The modes listed here are always served from the full local listing. Any mode not listed
        /// may request single pages from the server.
        /// </summary>
        public bool CurrentViewCanUsePagedMode
        {
            get
            {
                switch (_dataViewMode)
                {
                    case EDataViewMode.None:
                    case EDataViewMode.Loaded:
                    case EDataViewMode.Recent:
                    case EDataViewMode.Experiences:
                    case EDataViewMode.Points:
                    case EDataViewMode.Caldedor:
                        return false;
                }

                return true;
            }
        }
        
        /// <summary>
        /// Hidden whenever the web client is off, because SetInitialFilteringState then forces
        /// cached-only anyway. Experiences can show this toggle even though it cannot use paged
        /// mode.
        /// </summary>
        public bool CurrentViewCanShowCachedToggle
        {
            get
            {
                if (!WebClientManager.Instance.IsEnabled)
                {
                    return false;
                }
                
                switch (_dataViewMode)
                {
                    case EDataViewMode.Loaded:
                    case EDataViewMode.Recent:
                    case EDataViewMode.Points:
                    case EDataViewMode.Caldedor:
                        return false;
                }

                return true;
            }
        }

        public EDataViewMode CurrentDataViewMode => _dataViewMode;
        public CircularProgressDisplay PagedModeProgressIndicator => _pagedListingProgressIndicator;
        #endregion Member Variables


        #region Toggle CachedOnly Toggle
        /// <summary>
        /// Turn off and on the cached only toggle, depending on the current view.
        /// </summary>
        private void UpdateCachedToggleVisibility()
        {
            // Clearing isOn before hiding the toggle stops a hidden toggle from holding an "on"
            // value that later filtering would read.
            if (CurrentViewCanShowCachedToggle)
            {
                cachedOnlyToggle.gameObject.SetActive(true);
            }
            else
            {
                cachedOnlyToggle.isOn = false;
                cachedOnlyToggle.gameObject.SetActive(false);
            }
        }
        #endregion // Toggle CachedOnly Toggle

        /// <summary>
        /// SetListingManagerState rebuilds _listingFilterOptions as a new object. The main-menu
        /// settings below are therefore applied to that new object and sent to the listing manager
        /// once, through a single FilterOptionsChanged call.
        /// </summary>
        public virtual void Show()
        {  
            if (!gameObject.activeInHierarchy)
            {
                gameObject.EnsureActive();
            }

            UpdateWebStatus();

            SetListingManagerState();

            if (selectModelMenuType == MenuType.Main)
            {
                if (cachedOnlyToggle != null)
                {
                    // The saved preference is used only when the current view can show the toggle;
                    // otherwise cached-only starts off.
                    bool cachedOnly = ApplicationManager.Instance.IsShowingCachedFilesOnly;
                    cachedOnlyToggle.gameObject.SetActive(CurrentViewCanShowCachedToggle);
                    if (!CurrentViewCanShowCachedToggle)
                    {
                        cachedOnly = false;
                    }
                    cachedOnlyToggle.isOn = cachedOnly;
                    // Offline, every listing is cached-only, whatever the toggle shows.
                    if (WebClientManager.Instance.IsEnabled)
                    {
                        _listingFilterOptions.SetCachedOnly(cachedOnlyToggle.isOn);
                    }
                    else
                    {
                        _listingFilterOptions.SetCachedOnly(true);
                    }
                }

                if(projectsToggle != null)
                {
                    projectsToggle.isOn = ApplicationManager.Instance.IsGroupedByProject;
                    _listingFilterOptions.SetProjectsListing(projectsToggle.isOn);
                }

                // A signed-in user gets the saved common-files choice. A signed-out user always
                // has common files on.
                if(commonToggle != null && WebClientManager.Instance.IsSignedIn)
                {
                    commonToggle.isOn = ApplicationManager.Instance.IsShowingCommonFiles;
                    _listingFilterOptions.SetShowCommonFiles(commonToggle.isOn);
                }
                else if(commonToggle != null && !WebClientManager.Instance.IsSignedIn)
                {
                    commonToggle.isOn = true;
                    _listingFilterOptions.SetShowCommonFiles(commonToggle.isOn);
                }

                // Without the web client there is nothing to reload, so the refresh button is
                // hidden.
                if (_refreshButton != null)
                {
                    if (WebClientManager.Instance.IsEnabled)
                    {
                        _refreshButton.gameObject.SetActive(true);
                        _refreshButton.interactable = true;
                    }
                    else if (selectModelMenuType == MenuType.Main)
                    {
                        _refreshButton.gameObject.SetActive(false);
                    }
                }
                // Enables the filter string here whatever filterToggle shows.
                _listingFilterOptions.SetFilterStringEnabled(true);
                _listingManager.FilterOptionsChanged(_listingFilterOptions);
                
                // In the panoramic view the buttons are redrawn at once from the current
                // selection.
                if(_dataViewMode == EDataViewMode.Panoramics)
                {
                    UpdateModelButtons();
                }
            }
        }

        public CADFile UpdateIndividualCADFile(Guid modelID)
        {
            if (_usingPagedMode)
            {
                // fail silently, we originally failed here but this was creating an issue with the sychronisation of the model being loaded and the
                // updates to the button viewmodels, which was double loading this model being worked on, introducing erroneous byte values.
                Debug.LogWarning("Skipping call to UpdateIndividualCADFile, as using Paged Mode");
                return null;
            }

            // Works only outside paged mode. The listing manager refreshes the entry for that one
            // file, the view goes back to the first page and the listing is rebuilt. The method
            // returns null when the listing manager is missing.
            if (_listingManager != null)
            {
                CADFile ret = _listingManager.UpdateIndividualCADFile(modelID);
                _pageOffset = 0;
                RefreshSelectableListing();
                return ret;
            }

            return null;
        }

        // Call when exiting the application
        public void Exit() 
        {
            // Guides and Panoramic views switch straight back to the Models listing, so the next
            // opening starts on models. This path skips the licence check and the coroutine used
            // by ChangeDisplayingModelsView.
            if(_currentViewType != ModelsViewType.Models &&
               _currentViewType != ModelsViewType.Experiences)
            {
                //are viewing something else currently and need to revert back to normal time
                switch(_currentViewType)
                {
                    case ModelsViewType.Guides:
                        _guidesTypeStruct.Toggle.isOn = false;
                        _isViewingGuides = false;
                        break;
                    case ModelsViewType.Panoramic:
                        _panoramicTypeStruct.Toggle.isOn = false;
                        _isViewingPanoramics = false;
                        break;
                }

                 _currentViewType = ModelsViewType.Models;
                _pageOffset = 0;
                _displayModeImage.sprite = _modelTypeStruct.Image.sprite;
                _displayModeText.text = _modelTypeStruct.Text.text;
                _dataViewMode = EDataViewMode.CADFiles;
                _listingManager.ChangeDisplayType(EDataViewMode.CADFiles);
                RefreshSelectableListing();
            }
            
            // Deactivating first runs OnDisable, which saves the toggle choices before ExitScene
            // listeners act.
            this.gameObject.SetActive(false);
            ExitScene.Invoke(); 
        }

        /// <summary>
        /// Replaces any earlier callback; passing null clears it.
        /// </summary>
        public void SetCloseAction(Action callback)
        {
            _closeAction = callback;
        }

        // Call to trigger _closeAction
        public virtual void Close()
        {
            if(_closeAction != null)
            {
                _closeAction.Invoke();
            }
        }

        // Call when user selects back a page for the Model Items
        public void PageBack()
        {
            // On a later page the offset moves back by one page of the current mode: offset 20
            // with 10 per page gives 10. Paged mode fetches that page from the server, while the
            // local listing is simply sliced again. On the first page the listing manager takes
            // its own back step, and the listing is rebuilt.
            if(_pageOffset > 0)
            {
                if (_dataViewMode == EDataViewMode.Experiences)
                {
                    _pageOffset -= _experiencePageCount;
                }
                else
                {
                    _pageOffset -= _pageCount;
                }

                if (_usingPagedMode)
                {
                    GetCurrentSelectableListing();
                    return;
                }
                
                UpdateModelButtons();
            }
            else
            {
                _listingManager.PageBack();
                GetCurrentSelectableListing();
            }
        }

        // Call when user selects next a page for the Model Items
        public void PageNext()
        {
            // There is no upper bound here. The page-down button's interactable state, set in
            // UpdateModelButtons, is what stops paging past the end. Example: offset 10 with 10
            // per page becomes 20.
            if (_dataViewMode == EDataViewMode.Experiences)
            {
                _pageOffset += _experiencePageCount;
            }
            else
            {
                _pageOffset += _pageCount;
            }

            if (_usingPagedMode)
            {
                GetCurrentSelectableListing();
                return;
            } 

            UpdateModelButtons();
        }

        // Call when user selects refresh
        public void RefreshModelData()
        {
            // Only starts a reload. The redraw comes later through RefreshCompleteAction, which
            // SetListingManagerState points at RefreshSelectableListing.
            _pageOffset = 0;
            _listingManager.RefreshListingData();
        }

        public void RefreshSelectableFilterListing()
        {
            // Makes the listing manager apply the filter again before the page is rebuilt.
            _listingManager.ForceFilterListing();
            RefreshSelectableListing();
        }

        /// <summary>
        /// Request a clearing of the data filter.
        /// </summary>
        public void ClearFilterText()
        {
            // Clearing a field that was already empty does no listing work.
            bool performListingRefresh = !string.IsNullOrEmpty(filterTextInputField.text);

            filterTextInputField.text = string.Empty;

            if(performListingRefresh)
            {
                _pageOffset = 0;
                _listingFilterOptions.SetFilterString(string.Empty);
                _listingManager.FilterOptionsChanged(_listingFilterOptions);
                RefreshSelectableListing();
            }
        }


        public void Filter(bool isOn)
        {
            // Turns the filter string on or off while keeping its text, and starts again from the
            // first page.
            _isFiltering = isOn;
            _pageOffset = 0;
            _listingFilterOptions.SetFilterStringEnabled(isOn);
            _listingManager.FilterOptionsChanged(_listingFilterOptions);
            RefreshSelectableListing();
        }

        public void OnSortNameButtonPressed()
        {
            // The sort type is read after the press, so it matches the button's direction after
            // that press. The other two buttons are deselected so that only one sort shows as
            // active.
            _sortNameButton.OnSortButtonPressed();
            _sortDateButton.SetButtonUnselected();
            _sortSizeButton.SetButtonUnselected();

            _sortType = _sortNameButton.SortDescending ? SortType.NameDes : SortType.NameAsc;
            _listingFilterOptions.SetSortType(_sortType);
            _listingManager.FilterOptionsChanged(_listingFilterOptions);
            RefreshSelectableListing();
        }

        public void OnSortDateButtonPressed()
        {
            _sortDateButton.OnSortButtonPressed();
            _sortNameButton.SetButtonUnselected();
            _sortSizeButton.SetButtonUnselected();

            _sortType = _sortDateButton.SortDescending ? SortType.DateDes : SortType.DateAsc;
            _listingFilterOptions.SetSortType(_sortType);
            _listingManager.FilterOptionsChanged(_listingFilterOptions);
            RefreshSelectableListing();
        }

        public void OnSortSizeButtonPressed()
        {
            _sortSizeButton.OnSortButtonPressed();
            _sortNameButton.SetButtonUnselected();
            _sortDateButton.SetButtonUnselected();

            _sortType = _sortSizeButton.SortDescending ? SortType.SizeDes : SortType.SizeAsc;
            _listingFilterOptions.SetSortType(_sortType);
            _listingManager.FilterOptionsChanged(_listingFilterOptions);
            RefreshSelectableListing();
        }

        public void CachedOnlyToggle(bool isOn)
        {
            // Changes made while the toggle is not interactable are ignored.
            if(cachedOnlyToggle.interactable)
            {
                _pageOffset = 0;
                _listingFilterOptions.SetCachedOnly(isOn);
                _listingManager.FilterOptionsChanged(_listingFilterOptions);
                RefreshSelectableListing();
            }
        }

        public void ProjectsToggle(bool isOn)
        {
            if(projectsToggle.interactable)
            {
                // Layout menus save the choice as soon as it changes; main menus save it in
                // OnDisable.
                if (selectModelMenuType == MenuType.Layout)
                {
                    ApplicationManager.Instance.SetLayoutsGroupByProjectOnByDefault(isOn);
                }
                _pageOffset = 0;
                _listingFilterOptions.SetProjectsListing(isOn);
                _listingManager.FilterOptionsChanged(_listingFilterOptions);
                RefreshSelectableListing();
            }
        }

        public void ComponentsToggle(bool isOn)
        {
            // Changes no listing. The value is read later through LoadSceneryAsComponent and saved
            // only for Layout menus.
            if (selectModelMenuType == MenuType.Layout)
            {
                ApplicationManager.Instance.SetLayoutsLoadAsComponentOnByDefault(isOn);
            }
        }

        public void RefreshView(bool resetOffset = true)
        {
            // Acts only in the Loaded and Scenery views. Passing false keeps the current page, for
            // example staying on page 3 after a reload.
            switch (_dataViewMode)
            {
                case EDataViewMode.Loaded:
                case EDataViewMode.Scenery:
                    if(resetOffset)
                    {
                        _pageOffset = 0;
                    }
                    ForceRefreshSelectableListing();
                    break;
            }
        }

        public void LibrariesToggle(bool isOn)
        {
            // Each mode toggle acts only when switched on, so the toggle being switched off in the
            // same group does nothing. The mode is set first so that ChangeDisplayType and the
            // rebuild work on the new mode, and the open project is cleared because a folder from
            // the old mode does not apply.
            if (isOn)
            {
                _dataViewMode = EDataViewMode.Libraries;
                ClearCurrentProject();
                _pageOffset = 0;
                _listingManager.ChangeDisplayType(EDataViewMode.Libraries);
                RefreshSelectableListing();
            }
        }

        public void LoadedToggle(bool isOn)
        {
            if (isOn)
            {
                // Loaded cannot use paged mode, so the rebuild always takes the full local
                // listing.
                _dataViewMode = EDataViewMode.Loaded;
                ClearCurrentProject();
                _pageOffset = 0;
                _listingManager.ChangeDisplayType(EDataViewMode.Loaded);
                RefreshSelectableListing();
            }
        }

        public void RecentToggle(bool isOn)
        {
            if (isOn)
            {
                // Recent is always served from the full local listing.
                _dataViewMode = EDataViewMode.Recent;
                ClearCurrentProject();
                _pageOffset = 0;
                _listingManager.ChangeDisplayType(EDataViewMode.Recent);
                RefreshSelectableListing();
            }
        }

        public void ScansToggle(bool isOn)
        {
            if (isOn)
            {
                // Points tiles open the point-cloud overlay instead of raising ModelSelected.
                _pageOffset = 0;
                _dataViewMode = EDataViewMode.Points;
                ClearCurrentProject();
                _listingManager.ChangeDisplayType(EDataViewMode.Points);
                RefreshSelectableListing();
            }
        }

        public void OtherToggle(bool isOn)
        {
            if (isOn)
            {
                // The projects and component toggles are shown only while Scenery is on. They are
                // hidden again when it turns off, which is why those two calls run for both
                // values.
                _pageOffset = 0;
                _dataViewMode = EDataViewMode.Scenery;
                ClearCurrentProject();
                _listingManager.ChangeDisplayType(EDataViewMode.Scenery);
                RefreshSelectableListing();
            }
            projectsToggle.gameObject.SetActive(isOn);
            componentToggle.gameObject.SetActive(isOn);
        }

        public void PosedToggle(bool isOn)
        {
            if (isOn)
            {
                _pageOffset = 0;
                _dataViewMode = EDataViewMode.Posed;
                ClearCurrentProject();
                _listingManager.ChangeDisplayType(EDataViewMode.Posed);
                RefreshSelectableListing();
            }
        }

        public void CaldedorToggle(bool isOn)
        {
            if (isOn)
            {
                // Caldedor is served from the local listing. UpdateModelButtons shows the blocking
                // panel when CaldedorManager reports an open project.
                _pageOffset = 0;
                _dataViewMode = EDataViewMode.Caldedor;
                ClearCurrentProject();
                _listingManager.ChangeDisplayType(EDataViewMode.Caldedor);
                RefreshSelectableListing();
            }
        }

        public void CommonToggleChanged(bool isOn)
        {
            // Unlike CachedOnlyToggle, this handler does not check whether the toggle is
            // interactable.
            _pageOffset = 0;
            _listingFilterOptions.SetShowCommonFiles(isOn);
            _listingManager.FilterOptionsChanged(_listingFilterOptions);
            RefreshSelectableListing();
        }
        #region Unity Event Methods        

        public void Clear()
        {
            // Redraws the first page from the selection already held; no new listing is requested.
            _pageOffset = 0;
            if (commonToggle != null)
                commonToggle.gameObject.SetActive(false);

            UpdateModelButtons();
        }

        public void LoadModel(CADFile file, Experience experience)
        {
            // Raised with the same flag and callback values as TileSelected uses.
            ModelSelected.Invoke(file, experience, true, null);
        }

        public void LoadModelOutput(Output output, CADFile file)
        {
            ModelSelected.Invoke(file, null, true, null);
        }

        public void OnViewModelTypeToggleValueChanged(bool active)
        {
            // Only the on transition acts. ChangeDisplayingModelsView switches the old type's
            // toggle off, and that call back arrives with false and is ignored.
            if (active)
            {
                ChangeModelDisplayState(ModelsViewType.Models);
            }
        }

        public void OnViewGuidesTypeToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeModelDisplayState(ModelsViewType.Guides);
            }
        }

        public void OnViewPanoramicTypeToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeModelDisplayState(ModelsViewType.Panoramic);
            }
        }

        public void OnViewExperiencesTypeToggleValueChanged(bool active)
        {
            if (active)
            {
                ChangeModelDisplayState(ModelsViewType.Experiences);
            }
        }

        public void SetCaldedorAddComponentToggleVisibilityState(bool active)
        {
            // The toggle is shown only when active is true, support is enabled, a licence is
            // available under user-based licensing, and Caldedor projects are not being viewed.
            // When support is enabled but the licence or viewing check fails, the toggle keeps
            // whatever state it already has.
            if(active)
            {
                if (PreferenceManager.Instance.CaldedorSupportEnabled)
                {
                    if (_licensingManager == null)
                    {
                        _licensingManager = LicensingManager.Instance;
                    }
                    // Under user-based licensing, Caldedor also needs an available licence. The
                    // toggle stays hidden while Caldedor projects are being viewed.
                    if (_licensingManager.UserBasedLicensing)
                    {
                        if (_licensingManager.IsCaldedorAvailable && !_isViewingCaldedorProjects)
                        {
                            _caldedorTypeStruct.ToggleObject.SetActive(true);
                        }
                    }
                    else
                    {
                        if (!_isViewingCaldedorProjects)
                        {
                            _caldedorTypeStruct.ToggleObject.SetActive(true);
                        }
                    }
                }
                else
                {
                    _caldedorTypeStruct.ToggleObject.SetActive(false);
                }
            }
            else
            {
                _caldedorTypeStruct.ToggleObject.SetActive(false);
            }
        }

        public void SetCaldedorProjectBlockingPanelState(bool active)
        {
            // The blocking panel is changed only while the Caldedor view is showing.
            if (_dataViewMode == EDataViewMode.Caldedor)
            {
                _caldedorProjectBlockingPanel.SetActive(active);
            }
        }

        #endregion Unity Event Methods

        /// <summary>
        /// Populate the buttons with corresponding data.
        /// </summary>
        public virtual void UpdateModelButtons()
        {
            // The panel is hidden at the start of every redraw and shown again near the end only
            // for the Caldedor view with a project open.
            if (_caldedorProjectBlockingPanel != null)
            {
                _caldedorProjectBlockingPanel.SetActive(false);
            }

            // The experience container can hold a different number of buttons, so the page size
            // depends on the mode.
            int pageCount = 
                _dataViewMode == EDataViewMode.Experiences ? 
                _experiencePageCount : 
                _pageCount;

            int TotalListingCountFromCache = 
                _currentSelection == null ? 
                0 :
                _currentSelection.Length;
            
            // Starts empty, so an invalid selection deactivates every button.
            ModelListingSelectable[] validPageListing = new ModelListingSelectable[0];

            if (SelectionValid)
            {
                if (_usingPagedMode)
                {
                    // A server page is already exactly one page, so it is shown without slicing.
                    validPageListing = _currentListingPageResult.Selectables;
                }
                else
                {
                    int validCount;
                    if (_usingPagedMode)
                    {
                        validCount = Mathf.Min(TotalListingCountFromCache, pageCount);
                    }
                    else
                    {
                        // Example: 25 entries, offset 20 and 10 per page give min(5, 10) = 5
                        // entries, copied from index 20.
                        validCount = Mathf.Min(TotalListingCountFromCache - _pageOffset, pageCount);
                    }
                    validPageListing = new ModelListingSelectable[validCount];
                    Array.Copy(_currentSelection, _pageOffset, validPageListing, 0, validCount);
                }
            }

            if (_dataViewMode == EDataViewMode.Experiences)
            {
                if(_experienceButtonVMs == null)
                {
                    return;
                }
                // For each valid button view model in the page result set activate it and set it's model item
                for (int i = 0; i < validPageListing.Length && i < _experiencePageCount; i++)
                {
                    _experienceButtonVMs[i].SetFile(validPageListing[i]);
                }

                // For the rest of the buttons, deactivate them.
                for (int i = validPageListing.Length; i < _experiencePageCount; i++)
                {
                    _experienceButtonVMs[i].Deactivate();
                }
            }
            else
            {
                if(_modelButtonVMs == null)
                {
                    return;
                }
                // For each valid button view model in the page result set activate it and set it's model item
                for (int i = 0; i < validPageListing.Length && i < _pageCount; i++)
                {
                    _modelButtonVMs[i].SetFile(validPageListing[i],false,false);
                }

                // For the rest of the buttons, deactivate them.
                for (int i = validPageListing.Length; i < _pageCount; i++)
                {
                    _modelButtonVMs[i].Deactivate();
                }

                if (_dataViewMode == EDataViewMode.Caldedor)
                {
                    _caldedorProjectBlockingPanel.SetActive(_caldedorManager.CaldedorProjectOpen);
                }
            }

            // Back is possible on any page after the first, or when the listing manager reports a
            // back step of its own.
            pageUp.interactable = _pageOffset > 0 || _listingManager.PageBackAvailable();
            bool pageDownAvailable = TotalListingCountFromCache > (_pageOffset + pageCount);

            if(_usingPagedMode && _currentListingPageResult != null)
            {
                // Example: 40 entries and 3 folders give 43. At offset 30 with 10 per page, 43 >
                // 40 enables page down; at offset 40 it is disabled.
                pageDownAvailable = _currentListingPageResult.TotalCount + _currentListingPageResult.Query.ImmediateFolderCount > (_pageOffset + pageCount);

                // When the server reports no entries, the query's own flag decides whether a
                // further page exists.
                if(_currentListingPageResult.TotalCount < 1)
                {
                    // if your query returns folders that are empty after the first page then we have lied to the user
                    pageDownAvailable = _currentListingPageResult.Query.MoreFoldersToDisplayAfterThisPage;
                }
            }

            pageDown.interactable = pageDownAvailable;
            
            // An empty page shows no page text.
            if(validPageListing.Length == 0)
            {
                pageText.text = string.Empty;
            }
            else
            {
                // Example: offset 20 with 10 per page is page 3, and 25 entries give ceil(2.5) =
                // 3, so the text reads "3 of 3".
                int page = (_pageOffset / pageCount) + 1;
                int maxPage = Mathf.CeilToInt((float)SelectablesTotalCount / pageCount);
                pageText.text = string.Format("{0} of {1}", page, maxPage);
            }

            // The project header is read again from the listing manager's current folder on every
            // redraw.
            SetCurrentProject(_listingManager.GetCurrentFolder());

            SetSortTogglesActiveStates();

            UpdateCachedToggleVisibility();

            // Any open output-selection overlay is closed whenever the page changes.
            if (_layoutOutputSelectOverlay != null)
            {
                _layoutOutputSelectOverlay.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs before a server page is requested, so the buttons match the current state while the
        /// request is pending. In paged mode it counts only the server's entry total, without
        /// folders.
        /// </summary>
        private void UpdatePageBackForwardButtons()
        {
            int TotalListingCountFromCache = 
                _currentSelection == null ?
                0 : 
                _currentSelection.Length;
            
            int pageCount = 
                _dataViewMode == EDataViewMode.Experiences ?
                _experiencePageCount :
                _pageCount;
            bool pageDownAvailable = TotalListingCountFromCache > (_pageOffset + pageCount);

            if (_usingPagedMode && _currentListingPageResult != null)
            {
                pageDownAvailable = _currentListingPageResult.TotalCount > (_pageOffset + pageCount);
            }
            
            pageUp.interactable = _pageOffset > 0 || _listingManager.PageBackAvailable();
            pageDown.interactable = pageDownAvailable;
        }

        #region Tile Selection

        /// <summary>
        /// Selects tile to open project
        /// </summary>
        public virtual void TileSelected(CADFile file, Experience experience = null)
        {
            // Points passes the file's cache path to the reader and opens the overlay. Caldedor
            // and Experiences raise ModelSelected directly. Any other mode goes through the
            // overlays and the size check below.
            switch (_dataViewMode)
            {
                case EDataViewMode.Points:
                    ptsReader.PTSPath = Path.Combine(Managers.Get<FileCacheManager>().CachePath, file.Name);
                    ptsReader.PTSFileContainer = file;
                    PointCloudUI.Instance.SetPointCloudOverlayPanelActive(true);
                    break;
                case EDataViewMode.Caldedor:
                    ModelSelected.Invoke(file, null, true, null);
                    break;
                case EDataViewMode.Experiences:
                    ModelSelected.Invoke(file, experience, true, null);
                    break;
                default:
                    // When the selected-model overlay exists it handles the selection, and nothing
                    // else runs.
                    if (_selectedModelOverlay != null)
                    {
                        _selectedModelOverlay.Display(file);
                        return;
                    }
                    Output[] outputs = AdditionalFileHelper.GetUserSelectableOutputs(file.Outputs);
                    // Files that have user-selectable outputs open the output-selection overlay,
                    // if one is assigned, instead of loading.
                    if (outputs != null && outputs.Length > 0 && _layoutOutputSelectOverlay != null)
                    {
                        _layoutOutputSelectOverlay.Display(file);
                        return;
                    }

                    // Example: a 150 MB file shows the dialog. A file of exactly 104,857,600 bytes
                    // loads at once.
                    if (file.FileSize > LARGE_FILE_SIZE)
                    {
                        // The model loads only from the Yes callback; Cancel leaves nothing
                        // selected.
                        InteractionMenuManager.Instance.QuestionDlg.Show("Large Model Selected(> 100MB), are you sure you want to load this?", QuestionDialogViewModel.Buttons.YesCancel,() =>
                        {
                            ModelSelected.Invoke(file, experience, true, null);
                        });
                    }
                    else
                    {
                        ModelSelected.Invoke(file, experience, true, null);
                    }
                    break;
            }
        }

        /// <summary>
        /// Tile has been selected. Call when user select any of the tiles.
        /// </summary>
        public virtual void ProjectTileSelected(ProjectFolder projectFolder)
        {
            // Resets to the first page of the opened folder. UpdateModelButtons later sets the
            // header again from the listing manager's current folder.
            SetCurrentProject(projectFolder);

            _listingManager.OpenProjectFolder(projectFolder);
            _pageOffset = 0;
            RefreshSelectableListing();
        }

        public virtual void GuideTileSelected(Guide guide)
        {
            CADFile cadFile = new CADFile(guide);

            // Passes the experience at index 1, so the CADFile built from the guide must carry at
            // least two experiences.
            ModelSelected.Invoke(cadFile, cadFile.Experiences[1], true, null);
        }

        public virtual void PanoramicTileSelected(PanoramicFile panoramic)
        {
            // Wraps the panoramic in a CADFile marked IsPanoramic. It has one panoramic-image
            // experience named after the file and a suffix added to its name, and that experience
            // is the one passed on.
            CADFile cadFile = new CADFile();

            cadFile.FileSize = panoramic.FileSize;
            cadFile.Id = panoramic.Id;
            cadFile.Name = panoramic.Name + ".tallafen";
            cadFile.Folder = panoramic.Folder;
            cadFile.FolderId = panoramic.FolderId;
            cadFile.Experiences = new Experience[] { new Experience { Type = "PanoramicImages", Name = panoramic.Name } };
            cadFile.ModifiedDate = panoramic.ModifiedDate;
            cadFile.IsPanoramic = true;

            ModelSelected.Invoke(cadFile, cadFile.Experiences[0], true, null);
        }
        #endregion // Tile Selection

        /// <summary>
        /// Called from Awake, OnEnable and Show.
        /// </summary>
        public void SetListingManagerState()
        {
            if(_listingManager == null)
            {
                _listingManager = ListingManager.Instance;
            }
            
            bool performListingRefresh = false;

            // Initial state of filter options - sort type, filter, and cached listing filter matches settings.
            SetInitialFilteringState();

            if (_listingManager == null)
            {
                _listingManager = ListingManager.Instance;
            }
            
            // When the display mode changes, this view's methods become the listing manager's
            // refresh and error callbacks. They are assigned rather than added, so the last view
            // to take the listing manager receives its callbacks.
            if (_listingManager.ChangeDisplayMode(selectModelMenuType, _dataViewMode, _listingFilterOptions))
            {
                performListingRefresh = true;

                _listingManager.RefreshCompleteAction = new Action(RefreshSelectableListing);

                _listingManager.OnRefreshErrorAction = new Action<string, string, bool>(RefreshDataError);
            }
            else if (_listingManager.RefreshRequired())
            {
                performListingRefresh = true;
            }
            
            // Any refresh made here starts again from the first page.
            if (performListingRefresh)
            {
                _pageOffset = 0;
                RefreshSelectableListing();
            }
        }

        private void UpdateWebStatus()
        {
            if(statusText != null)
            {
                // A signed-in state takes priority over a plain connection.
                if(WebClientManager.Instance.IsSignedIn)
                {
                    statusText.text = "SIGNED IN";
                }
                else if(WebClientManager.Instance.IsEnabled)
                {
                    statusText.text = "CONNECTED";
                }
                else
                {
                    statusText.text = "OFF-LINE";
                }
            }
        }

        private void SetSortTogglesActiveStates()
        {
            // All three sort buttons are shown first. Date sorting is then switched off at the top
            // level of Libraries, and name sorting is selected in its place when date was the
            // current choice.
            _sortNameButton.gameObject.SetActive(true);
            _sortDateButton.gameObject.SetActive(true);
            _sortSizeButton.gameObject.SetActive(true);

            if (_dataViewMode == EDataViewMode.Libraries && _currentProjectFolder == null)
            {
                if (_sortDateButton.IsCurrentSelection)
                {
                    _sortNameButton.SetButtonSelected();
                }
                _sortDateButton.DeactivateButton();
            }
        }

        private List<CADFile> PanoramicImageFiles()
        {
            // Downloads the panoramic list into the cache folder and waits for it to finish before
            // the file is read.
            string panoramicXMLListPath = Path.Combine(Managers.Get<FileCacheManager>().CachePath, "PanoramicPackages.dat");
            Task.Run(() => WebClientManager.Instance.DownloadPanoramicDataAsync(panoramicXMLListPath)).Wait();

            List<CADFile> panoramics = new List<CADFile>();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(PanoramicPackageXMLHandler));
            // When the file is missing, or holds no entries, the result is an empty list.
            if (File.Exists(panoramicXMLListPath))
            {
                FileStream fileStream = new FileStream(panoramicXMLListPath, FileMode.Open);

                PanoramicPackageXMLHandler panoramicInfo = (PanoramicPackageXMLHandler)xmlSerializer.Deserialize(fileStream);
                if (panoramicInfo.NonProcFile != null)
                {
                    foreach (PanoramicPackageXMLElement xmlFile in panoramicInfo.NonProcFile)
                    {
                        // Each entry becomes a CADFile shaped like the one PanoramicTileSelected
                        // builds.
                        panoramics.Add(new CADFile
                        {
                            FileSize = xmlFile.FileSize,
                            Id = xmlFile.Id,
                            Name = xmlFile.Name + ".tallafen",
                            Folder = xmlFile.Folder,
                            Experiences = new Experience[] { new Experience { Type = "PanoramicImages", Name = xmlFile.Name } },
                            ModifiedDate = xmlFile.ModifiedDate,
                            IsPanoramic = true
                        });
                    }
                }
                fileStream.Close();
            }

            return panoramics;
        }

        private void LaunchPanoramaInKioskMode()
        {
            bool foundPanorama = false;
            // A file already in the cache is loaded straight away with a minimal CADFile.
            // Otherwise the downloaded panoramic list is searched for an exact name match.
            if (PanoramaKioskManager.Instance != null && PanoramaKioskManager.Instance.PanoramaKioskFile != null)
            {
                string panoramicFile = PanoramaKioskManager.Instance.PanoramaKioskFile;
                string cachePath = Path.Combine(Managers.Get<FileCacheManager>().CachePath, panoramicFile);
                if (File.Exists(cachePath))
                {
                    foundPanorama = true;
                    CADFile cachedPanoramicFile = new CADFile
                    {
                        FileSize = 1,
                        Id = Guid.Empty,
                        Name = panoramicFile,
                        Folder = string.Empty,
                        Experiences = new Experience[] { new Experience { Type = "PanoramicImages", Name = panoramicFile } },
                        ModifiedDate = System.DateTime.Now,
                    };

                    if(ApplicationManager.Instance != null)
                    {
                        // Records that the panorama came from the cache; the download path records
                        // false.
                        ApplicationManager.Instance.FoundPanoramaInCache = true;
                    }

                    ModelSelected.Invoke(cachedPanoramicFile, cachedPanoramicFile.Experiences[0], true, null);
                }

                if(!foundPanorama)
                {
                    //panoramic file wasn't in cache, need to download details of all panoramics files
                    //see if we can find our file to select
                    foreach(CADFile file in PanoramicImageFiles())
                    {
                        // The loop does not stop at a match, so each entry with that name raises
                        // ModelSelected.
                        if(file.Name == PanoramaKioskManager.Instance.PanoramaKioskFile)
                        {
                            foundPanorama = true;
                            if(ApplicationManager.Instance != null)
                            {
                                ApplicationManager.Instance.FoundPanoramaInCache = false;
                            }
                            ModelSelected.Invoke(file, file.Experiences[0], true, null);
                        }
                    }
                }
            }

            if (!foundPanorama)
            {
                // When nothing is found an error is shown and kiosk mode is turned off, so the
                // menu stays in normal use.
                InteractionMenuManager.Instance.ErrorDisplayInterface.ShowError(
                            "Could not access Panorama",
                            string.Format("Could not access panorama named: {0}, Check file permissions", 
                            PanoramaKioskManager.Instance.PanoramaKioskFile), true);
                Debug.Log(string.Format("Could not access panorama named: {0}, Check file permissions", PanoramaKioskManager.Instance.PanoramaKioskFile));

                ApplicationManager.Instance.IsInPanoramicKioskMode = false;
            }
        }

        #region Project Methods

        private void SetCurrentProject(ProjectFolder projectFolder)
        {
            // A null folder hides the header. Otherwise the panel shows the folder's name and its
            // full path.
            if (projectFolder == null)
            {
                ClearCurrentProject();
            }
            else
            {
                _currentProjectName = projectFolder.Name;
                projectText.text = _currentProjectName;
                _fullProjectText.text = GetProjectPath(projectFolder);
                projectPanel.SetActive(true);
            }
            _currentProjectFolder = projectFolder;
        }

        private string GetProjectPath(ProjectFolder projectFolder)
        {
            ProjectFolder folder = projectFolder;
            StringBuilder combinedPath = new StringBuilder();
            int pathDepth;
            // The path is built into the StringBuilder by the folder itself. The depth it reports
            // is not used.
            folder.GetProjectFolderPath(combinedPath, out pathDepth);

            return combinedPath.ToString();
        }

        private void ClearCurrentProject()
        {
            // Only this view's copy of the project is reset. The listing manager keeps its own
            // current folder, which UpdateModelButtons reads back.
            _currentProjectName = string.Empty;
            _currentProjectFolder = null;
            projectPanel.SetActive(false);
        }

        private void SetSortButtonStates()
        {
            // Every sort button is deselected first, and only the one matching _sortType is then
            // marked, with its direction.
            _sortNameButton.SetButtonUnselected();
            _sortDateButton.SetButtonUnselected();
            _sortSizeButton.SetButtonUnselected();

            switch (_sortType)
            {
                case SortType.NameAsc:
                    _sortNameButton.SetInitialSelectedSortButton(false);
                    break;
                case SortType.NameDes:
                    _sortNameButton.SetInitialSelectedSortButton(true);
                    break;
                case SortType.DateAsc:
                    _sortDateButton.SetInitialSelectedSortButton(false);
                    break;
                case SortType.DateDes:
                    _sortDateButton.SetInitialSelectedSortButton(true);
                    break;
                case SortType.SizeAsc:
                    _sortSizeButton.SetInitialSelectedSortButton(false);
                    break;
                case SortType.SizeDes:
                    _sortSizeButton.SetInitialSelectedSortButton(true);
                    break;
            }
        }
        #endregion // Project Methods

        #region View Methods

        private void ChangeModelDisplayState(ModelsViewType newModelViewType)
        {
            // Runs as a coroutine because the Guides branch waits for the licence fetch. Unity
            // starts coroutines only on an active game object.
            StartCoroutine(ChangeDisplayingModelsView(newModelViewType));
        }

        private IEnumerator ChangeDisplayingModelsView(ModelsViewType newModelsViewType)
        {

            // Picking the type already shown does nothing.
            if (newModelsViewType == _currentViewType)
            {
                yield break;
            }
            
            if (_licensingManager == null)
            {
                _licensingManager = LicensingManager.Instance;
            }

            switch (newModelsViewType)
            {
                case ModelsViewType.Guides:
                    // Waits for the licence query. Without a Guides licence an error is shown and
                    // the view stays as it was.
                    yield return _licensingManager.GetGuidesLicenses();
                    if(!_licensingManager.IsGuidesLicense)
                    {
                        ApplicationManager.Instance.ErrorDisplay.ShowError("Guides License Check", 
                                                                 string.Format("You have not been allocated a Guides Author '{0}' or Guides Operator '{1}' license feature to this device.",
                                                                               _licensingManager.GuidesAuthorLicenseString, 
                                                                               _licensingManager.GuidesOperatorLicenseString), true);
                        yield break;
                    }
                    break;
            }

            // The old type's toggle is switched off and its option is shown again in the menu.
            switch (_currentViewType)
            {
                case ModelsViewType.Models:
                    _modelTypeStruct.Toggle.isOn = false;
                    _modelTypeStruct.ToggleObject.SetActive(true);
                    break;
                case ModelsViewType.Guides:
                    _guidesTypeStruct.Toggle.isOn = false;
                    _guidesTypeStruct.ToggleObject.SetActive(true);
                    _isViewingGuides = false;
                    break;
                case ModelsViewType.Panoramic:
                    _panoramicTypeStruct.Toggle.isOn = false;
                    _panoramicTypeStruct.ToggleObject.SetActive(true);
                    _isViewingPanoramics = false;
                    break;
                case ModelsViewType.Experiences:
                    _experiencesTypeStruct.Toggle.isOn = false;
                    _experiencesTypeStruct.ToggleObject.SetActive(true);
                    break;
            }

            _currentViewType = newModelsViewType;
            // A new type always starts on its first page.
            _pageOffset = 0;

            UpdateCachedToggleVisibility();
            
            // The header takes the new type's image and text, the new type's own option is hidden,
            // and the listing manager is moved to the matching data mode.
            switch (_currentViewType)
            {
                case ModelsViewType.Models:
                    _displayModeImage.sprite = _modelTypeStruct.Image.sprite;
                    _displayModeText.text = _modelTypeStruct.Text.text;
                    _modelTypeStruct.ToggleObject.SetActive(false);

                    _dataViewMode = EDataViewMode.CADFiles;
                    _listingManager.ChangeDisplayType(EDataViewMode.CADFiles);
                    break;
                case ModelsViewType.Guides:
                    _displayModeImage.sprite = _guidesTypeStruct.Image.sprite;
                    _displayModeText.text = _guidesTypeStruct.Text.text;
                    _guidesTypeStruct.ToggleObject.SetActive(false);

                    _isViewingGuides = true;
                    _dataViewMode = EDataViewMode.Guides;
                    _listingManager.ChangeDisplayType(EDataViewMode.Guides);
                    break;
                case ModelsViewType.Panoramic:
                    _displayModeImage.sprite = _panoramicTypeStruct.Image.sprite;
                    _displayModeText.text = _panoramicTypeStruct.Text.text;
                    _panoramicTypeStruct.ToggleObject.SetActive(false);

                    _isViewingPanoramics = true;
                    _dataViewMode = EDataViewMode.Panoramics;
                    _listingManager.ChangeDisplayType(EDataViewMode.Panoramics);
                    break;
                case ModelsViewType.Experiences:
                    _displayModeImage.sprite = _experiencesTypeStruct.Image.sprite;
                    _displayModeText.text = _experiencesTypeStruct.Text.text;
                    _experiencesTypeStruct.ToggleObject.SetActive(false);

                    _dataViewMode = EDataViewMode.Experiences;
                    _listingManager.ChangeDisplayType(EDataViewMode.Experiences);
                    break;
            }

            // Containers are switched, then the project is cleared, and only then is the listing
            // rebuilt, so the rebuild sees the new mode with no folder open.
            SetViewModeState(_currentViewType);
            ClearCurrentProject();
            RefreshSelectableListing();

            yield return null;
        }

        private void SetViewModeState(ModelsViewType viewType)
        {
            // Exactly one container ends up active: the experience container for Experiences, and
            // the model container for every other type.
            modelContainer.gameObject.SetActive(true);
            _experienceContainer.gameObject.SetActive(false);

            if (viewType == ModelsViewType.Experiences)
            {
                modelContainer.gameObject.SetActive(false);
                _experienceContainer.gameObject.SetActive(true);
            }

        }
        #endregion View Methods

        #region Event Handlers

        private void OnCacheCleared()
        {
            // Only drops the listing data; no redraw is made here.
            _listingManager.ClearData();
        }

        private void OnCacheChanged()
        {
            // Awake calls this once directly, so the listing manager has a server cache before the
            // first listing is requested.
            _listingManager.SetServerCacheHandler(_cacheManager.CurrentServerCache);
        }

        #endregion // Event Handlers

        private void ForceRefreshSelectableListing()
        {
            // Makes the listing manager reload its current listing before the page is rebuilt.
            _listingManager.ForceRefreshCurrentListing();
            RefreshSelectableListing();
        }

        private void RefreshSelectableListing()
        {
            // Every handler that changes the view rebuilds through this method.
            GetCurrentSelectableListing();
        }

        /// <summary>
        /// Gets model listing from the ListingManager.
        /// NOTE: 
        /// SelectableListing that is returned is the complete listing that meets all the specified criteria.
        /// The listing is not paginated, so it could contain dozens to hundreds of items.
        /// UpdateModelButtons is called to ensure that only the currently active SelectableListing item are displayed
        /// </summary>
        private void GetCurrentSelectableListing()
        {
            // Paged mode needs the preference enabled, a mode that can page, and cached-only off.
            // Even then, the top level of Libraries, or a projects listing, uses the full listing
            // with project-folder entries added. Inside a folder a server page is requested, and
            // the buttons change only when the result arrives.
            bool addProjectsFolderSelectable = false;

            if (PreferenceManager.Instance.UsePagedModelListing &&
                CurrentViewCanUsePagedMode &&
                 _listingFilterOptions.CachedOnly == false)
            {
                UpdatePageBackForwardButtons();

                // Only run the deviation for libraries and projects on. scenery is dealt with by ListingManager
                if (_listingManager.GetCurrentFolder() == null &&
                    (_dataViewMode == EDataViewMode.Libraries ||
                    _listingFilterOptions.ProjectsListing))
                {
                    addProjectsFolderSelectable = true;
                }
                else
                {
                    // The listing manager is told the shown listing is not limited to cached
                    // files.
                    _listingManager.SetCurrentListingShowingCachedFiles(false);
                    GetCurrentSelectableListingPage();
                    return;
                }
            }

            // On leaving paged mode, any request still outstanding for this view is cancelled and
            // its spinner is hidden.
            if (_usingPagedMode && PagedListingManager.Instance.HasActiveQueryForRequester(this))
            {
                PagedListingManager.Instance.CancelRequestForRequester(this);
                _pagedListingProgressIndicator.Hide();
            }

            _usingPagedMode = false;
            // The flag asks the listing manager to add project-folder entries to the full listing.
            _currentSelection = _listingManager.GetCurrentListing(addProjectsFolderSelectable);
            UpdateModelButtons();
        }

        private void GetCurrentSelectableListingPage()
        {
            // The flag is set before the request, so page steps taken while it is pending use
            // paged logic. The result arrives in RequestCurrentListingPageComplete.
            _usingPagedMode = true;

            BaseListingPageQuery query = GetPageQueryFromCurrentOptions();

            _listingManager.RequestCurrentListingPageAsync(query, RequestCurrentListingPageComplete);

            _pagedListingProgressIndicator.ShowProgressIndeterminate();
        }

        private void RequestCurrentListingPageComplete(ListingPageResult result)
        {
            // Unity's equality treats a destroyed object as null, so a result that arrives after
            // destruction is dropped.
            if(this == null || this.gameObject == null)
            {
                return;
            }

            _pagedListingProgressIndicator.Hide();

            // On a null result or an error, the previous page stays shown. False is passed so that
            // closing the error does not exit the scene.
            if (result == null || !string.IsNullOrEmpty(result.Error))
            {
                string errorMessage = result == null ? "No listing result was returned." : result.Error;
                RefreshDataError("Model Listing Error", errorMessage, false);
                return;
            }

            // Both fields take the new page, so SelectionValid and the page-down check read the
            // same data.
            _currentListingPageResult = result;
            _currentSelection = result.Selectables;
            UpdateModelButtons();
        }

        private BaseListingPageQuery GetPageQueryFromCurrentOptions()
        {
            // The filter text is sent only when filtering is on. The folder id is the listing
            // manager's current folder, or null at the top level.
            string filterString = _listingFilterOptions.FilterStringEnabled ? _listingFilterOptions.FilterString : string.Empty;
            Guid? folderId = _listingManager.GetCurrentFolder() == null ? null : _listingManager.GetCurrentFolder().Id;
            int pageCount = _dataViewMode == EDataViewMode.Experiences ? _experiencePageCount : _pageCount;

            // request for components in libraries is using a special query parameter to abuse our query information.
            // this prevents us from having to expose a universal GetPagedListing parameter that simply wont be used for 99% of requests.
            if (_dataViewMode == EDataViewMode.Libraries && _currentProjectFolder != null)
            {
                return new ListingPageQueryLibraryComponents(
                    _dataViewMode,
                    _pageOffset,
                    pageCount,
                    _sortType,
                    !_listingFilterOptions.ShowCommonFiles,
                    filterString,
                    folderId,
                    this,
                    _currentProjectFolder.Name);
            }

            return new ListingPageQuery(
                _dataViewMode,
                _pageOffset,
                pageCount,
                _sortType,
                !_listingFilterOptions.ShowCommonFiles,
                filterString,
                folderId,
                this);
        }

        private void RefreshDataError(string errorTitle, string errorMessage, bool setOnClose)
        {
            // Main menus use the application's error display. When setOnClose is true, closing it
            // passes on the ExitScene delegate as it is at that moment, so handlers subscribed
            // later are not included. Layout menus ignore setOnClose, and a None menu shows no
            // error.
            switch (selectModelMenuType)
            {
                case MenuType.Main:
                    if (_errorDisplay == null)
                    {
                        _errorDisplay = ApplicationManager.Instance.ErrorDisplay;
                    }
                    _errorDisplay.ShowError(errorTitle, errorMessage, true);

                    if (setOnClose)
                    {
                        _errorDisplay.SetCloseAction(ExitScene);
                    }
                    break;
                case MenuType.Layout:
                    if (_errorDisplay == null)
                    {
                        _errorDisplay = InteractionMenuLayoutManager.Instance.ErrorVM;
                    }
                    _errorDisplay.ShowError(errorTitle, errorMessage, true);
                    break;
            }
        }

        private void SetInitialFilteringState()
        {
            // A new options object on each call. Nothing from earlier options survives except what
            // the toggles and fields still show.
            _listingFilterOptions = new SelectableListingFilterOptions();

            _listingFilterOptions.SetSortType(_sortType);

            if (WebClientManager.Instance.IsEnabled)
            {
                if (cachedOnlyToggle != null)
                {
                    _listingFilterOptions.SetCachedOnly(cachedOnlyToggle.isOn);
                }

                // Signed out but connected, the listing is limited to common files.
                if (!WebClientManager.Instance.IsSignedIn)
                {
                    _listingFilterOptions.SetShowOnlyCommonFiles(true);
                }
            }
            else
            {
                _listingFilterOptions.SetCachedOnly(true);
            }

            if(projectsToggle != null)
            {
                _listingFilterOptions.SetProjectsListing(projectsToggle.isOn);
            }
            
            // Common files default to on. Only a signed-out user's toggle can change that here.
            _listingFilterOptions.SetShowCommonFiles(true);
            if(commonToggle != null && !WebClientManager.Instance.IsSignedIn)
            {
                _listingFilterOptions.SetShowCommonFiles(commonToggle.isOn);
            }

            _listingFilterOptions.SetFilterString(filterTextInputField.text);

            // With no filter toggle, the filter string always applies.
            if(filterToggle != null)
            {
                _listingFilterOptions.SetFilterStringEnabled(filterToggle.isOn);
            }
            else
			{
                _listingFilterOptions.SetFilterStringEnabled(true);
            }
        }

        #region Unity Methods

        protected virtual void Awake()
        {
            // The order matters here. Cache events and the server cache are set up first, and the
            // button arrays are built before SetListingManagerState and the forced refresh,
            // because UpdateModelButtons indexes them.
            if (_listingManager == null)
            {
                _listingManager = ListingManager.Instance;
            }

            _licensingManager = LicensingManager.Instance;

            _cacheManager = Managers.Get<FileCacheManager>();
            _cacheManager.CacheCleared += OnCacheCleared;
            _cacheManager.CacheChanged += OnCacheChanged;

            OnCacheChanged();

            if (_selectedModelOverlay != null)
            {
                _selectedModelOverlay.Initialise(this);
            }

            if(_layoutOutputSelectOverlay != null)
            {
                _layoutOutputSelectOverlay.Initialise(this);
            }

            if (closeButtonText != null && !string.IsNullOrEmpty(closeButtonString))
            {
                closeButtonText.text = closeButtonString;
            }

            // The page size is the number of child buttons: 12 children give 12 entries per page.
            // A child without a ModelButtonViewModel leaves a null in the array.
            _pageCount = modelContainer.childCount;
            _modelButtonVMs = new ModelButtonViewModel[_pageCount];
           
            int i = 0;
            foreach (Transform t in modelContainer)
            {
                var button = t.gameObject.GetComponent<ModelButtonViewModel>();
                button.SetLinkedSelectModelViewModel(this);
                _modelButtonVMs[i++] = button;
            }

            if (_experienceContainer != null)
            {
                _experiencePageCount = _experienceContainer.childCount;
                _experienceButtonVMs = new ExperienceButtonViewModel[_experiencePageCount];
                i = 0;
                foreach (Transform t in _experienceContainer)
                {
                    var button = t.gameObject.GetComponent<ExperienceButtonViewModel>();
                    button.SetLinkedSelectModelViewModel(this);
                    _experienceButtonVMs[i++] = button;
                }
            }

            _listingManager = ListingManager.Instance;

            // The main menu's view mode ends up as CADFiles here. Layout menus start in Libraries,
            // with refresh disabled while offline.
            switch (selectModelMenuType)
            {
                case MenuType.Main:
                    if(_dataViewMode != EDataViewMode.CADFiles ||
                       _dataViewMode != EDataViewMode.Experiences)
                    {
                        _dataViewMode = EDataViewMode.CADFiles;
                    }
                    break;
                case MenuType.Layout:
                    _dataViewMode = EDataViewMode.Libraries;
                    if (_refreshButton != null) 
                    {
                        if(!WebClientManager.Instance.IsEnabled)
                        {
                            _refreshButton.interactable = false;
                        }
                    }
                    break;
            }

            // Sorting starts by name, ascending, each time the object wakes.
            _sortType = SortType.NameAsc;
            SetSortButtonStates();

            SetListingManagerState();

            ForceRefreshSelectableListing();
            
        }

        protected virtual void Start()
        {
            // Overrides the mode chosen in Awake, so selectMode decides the starting view.
            if (selectMode == SelectMode.LibraryFiles)
            {
                _dataViewMode = EDataViewMode.Libraries;
            }
            else
            {
                _dataViewMode = EDataViewMode.CADFiles;
            }
            if(filterToggle!= null)
            {
                _isFiltering = filterToggle.isOn;
            }

            if (commonToggle != null && !WebClientManager.Instance.IsSignedIn)
            {
                commonToggle.gameObject.SetActive(false);
            }

            // Redraws from the selection already held; no new listing is requested.
            UpdateModelButtons();

            if (selectMode == SelectMode.LibraryFiles && projectsToggle != null)
                projectsToggle.gameObject.SetActive(false);

            // Hidden until OtherToggle shows it for Scenery.
            if (componentToggle != null)
                componentToggle.gameObject.SetActive(false);

            // In kiosk mode the panorama is opened at once, without waiting for a selection.
            if (ApplicationManager.Instance.IsInPanoramicKioskMode)
            {
                LaunchPanoramaInKioskMode();
            }
        }

        private void OnDisable()
        {
            // Only main menus save these choices. Common files are saved only while signed in, and
            // cached-only only while the current view shows that toggle.
            if (selectModelMenuType == MenuType.Main)
            {
                if (projectsToggle != null)
                {
                    ApplicationManager.Instance.SetIsGroupedByProject(projectsToggle.isOn);
                }

                if (commonToggle != null && WebClientManager.Instance.IsSignedIn)
                {
                    ApplicationManager.Instance.SetIsShowingCommonFiles(commonToggle.isOn);
                }

                if (cachedOnlyToggle != null && CurrentViewCanShowCachedToggle)
                {
                    ApplicationManager.Instance.SetIsShowingCachedFilesOnly(cachedOnlyToggle.isOn);
                }
            }
        }

        private void OnEnable()
        {
            // The back button appears only when a base CAD file is already loaded.
            if (backButton != null)
            {
                backButton.SetActive(ApplicationManager.Instance.CurrentBaseCADFile != null);
            }

            // In a multi-user session, a Guides or Panoramic view is switched back to Models when
            // the menu is enabled.
            if(MultiUserManager.Instance != null && _currentViewType != ModelsViewType.Models &&
                _currentViewType != ModelsViewType.Experiences)
            {
                OnViewModelTypeToggleValueChanged(true);
            }

            if (selectModelMenuType == MenuType.Main)
            {
                _modelTypeStruct.ToggleObject.SetActive(true);
                _guidesTypeStruct.ToggleObject.SetActive(true);
                _panoramicTypeStruct.ToggleObject.SetActive(true);
                _experiencesTypeStruct.ToggleObject.SetActive(true);

                // Offline, the Guides option is hidden without offline guide licences, or while
                // Guides is the current view.
                if (_licensingManager.IsWorkingOffline)
                {
                    if (!_licensingManager.OfflineGuidesLicensesFound || _currentViewType == ModelsViewType.Guides)
                    {
                        _guidesTypeStruct.ToggleObject.SetActive(false);
                    }
                }
                else
                {
                    // Under user-based licensing, Guides is hidden without support, without any
                    // author or operator licence, or in a multi-user session. Otherwise it is
                    // hidden only while it is the current view.
                    if (_licensingManager.UserBasedLicensing)
                    {
                        if (!PreferenceManager.Instance.GuidesSupport || (!_licensingManager.IsGuidesAuthorAvailable && ! _licensingManager.IsGuidesOperatorAvailable) || MultiUserManager.Instance != null)
                        {
                            _guidesTypeStruct.ToggleObject.SetActive(false);
                        }
                        else
                        {
                            if(_currentViewType == ModelsViewType.Guides)
                            {
                                _guidesTypeStruct.ToggleObject.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        // Under other licensing, Guides needs support and no multi-user session,
                        // and is also hidden while current.
                        if (!(PreferenceManager.Instance.GuidesSupport && MultiUserManager.Instance == null) || _currentViewType == ModelsViewType.Guides)
                        {
                            _guidesTypeStruct.ToggleObject.SetActive(false);
                        }
                    }
                }

                // Panoramic needs the feature to be available and no multi-user session, and is
                // hidden while it is the current view.
                if(_licensingManager.PanoramicFunctionalityAvailability && MultiUserManager.Instance == null)
                {
                    if(_currentViewType == ModelsViewType.Panoramic)
                    {
                        _panoramicTypeStruct.ToggleObject.SetActive(false);
                    }
                }
                else
                {
                    _panoramicTypeStruct.ToggleObject.SetActive(false);
                }

                // The current type's own option is hidden so that it cannot be picked again.
                if (_currentViewType == ModelsViewType.Models)
                {
                    _modelTypeStruct.ToggleObject.SetActive(false);
                }
                else if (_currentViewType == ModelsViewType.Experiences)
                {
                    _experiencesTypeStruct.ToggleObject.SetActive(false);
                }

                //Code to force type dropdown backdrop to resize correctly, turn objects on and rebuild layouts, then turn off selectables and backing,leave toggles on
                _displayModeMenu.gameObject.SetActive(true);
                _displayModeBacking.gameObject.SetActive(true);
                _displayModeSelectables.gameObject.SetActive(true);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_displayModeSelectables);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_displayModeMenu);
                LayoutRebuilder.ForceRebuildLayoutImmediate(_displayModeBacking);
                _displayModeSelectables.gameObject.SetActive(false);
                _displayModeBacking.gameObject.SetActive(false);
                _displayModeMenu.gameObject.SetActive(true);
            }
            else if (selectModelMenuType == MenuType.Layout)
            {
                if(componentToggle != null)
                {
                    componentToggle.isOn = ApplicationManager.Instance.IsLayoutsLoadAsComponentOnByDefault;
                }
                
                if(projectsToggle != null)
                {
                    projectsToggle.isOn = ApplicationManager.Instance.IsLayoutsGroupByProjectOnByDefault;
                }
            }

            if (commonToggle != null)
            {
                // The common-files toggle is shown only to signed-in users.
                commonToggle.gameObject.SetActive(WebClientManager.Instance.IsSignedIn);
            }

            // Runs last, so the listing is synced after every toggle above is set.
            SetListingManagerState();
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the cache manager from calling into a destroyed view. Any
            // outstanding page request is cancelled as well.
            if(_cacheManager != null)
            {
                _cacheManager.CacheCleared -= OnCacheCleared;
                _cacheManager.CacheChanged -= OnCacheChanged;
            }
            if(_usingPagedMode && PagedListingManager.Instance.HasActiveQueryForRequester(this))
            {
                PagedListingManager.Instance.CancelRequestForRequester(this);
            }
        }

        #endregion //Unity Methods

        #region Filtering Events

        public void OnInputFieldValueChanged()
        {
            // Each edit resets to the first page and rebuilds the listing. In paged mode that
            // means a new server request for every change.
            _pageOffset = 0;
            _listingFilterOptions.SetFilterString(filterTextInputField.text);
            _listingManager.FilterOptionsChanged(_listingFilterOptions);
            RefreshSelectableListing();
        }

        #endregion //Filtering Events
    }
}
