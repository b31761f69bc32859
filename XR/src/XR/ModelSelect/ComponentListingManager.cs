/*
 * Builds the selectable listing for the current view mode (libraries, loaded, recent, scenery,
 * points, posed or Caldedor files) by choosing a source set of project folders and model files,
 * then filtering and combining them through SetCurrentListing. Data arrives through
 * SetLibraryManager, SetModelFiles and server cache events, which raise the _dataChanged or
 * _cachedDataChanged flags. GetCurrentListing checks these flags, re-prepares the data and re-runs
 * ChangeViewMode while keeping the open folder. ChangeViewMode and OpenProject fill
 * _currentViewingProjectFolders and _currentViewingModelFiles, and FilterListing reads them. The
 * CachedOnly filter switches between the live data and the cached data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tallafen.ProductionLayout;
using XR.ManageCache;
using DalriRa;
using Solrelia.PointClouds;
using UnityEngine;
using XR.External;
using XR.General;

namespace XR.ModelSelect
{
    /// <summary>
    /// The <see cref="ComponentListingManager"/> class exists to handle the filtering and display of the following listings: Projects, Loaded Files, Recently Viewed Files and Scenery Components.
    /// 
    /// The data is driven from the following sources:
    /// Projects - The <see cref="LibraryManager"/>
    /// Loaded Files - The <see cref="BaseComponentManager"/>
    /// Recently Viewed Files - the <see cref="BaseComponentManager"/>
    /// Scenery Components - the <see cref="LibraryManager"/>
    /// </summary>
    public class ComponentListingManager : SelectableListingManager
    {
        /// <summary>
        /// Selects the source that ChangeViewMode, OpenProject and FilterListing read from. A new
        /// instance starts on the library project tree.
        /// </summary>
        private EDataViewMode _currentDataViewMode = EDataViewMode.Libraries;

        private LibraryManager _libraryManager;

        /// <summary>
        /// Live model list. PrepareData passes it by ref to the library manager's Refresh when it
        /// is not in paged or cached mode.
        /// </summary>
        private CADFile[] _modelFiles;

        /// <summary>
        /// Cached model list from the server cache handler. PrepareData passes it by ref to
        /// RefreshCache while CachedOnly is set.
        /// </summary>
        private CADFile[] _cachedModelFiles;

        /// <summary>
        /// Cached point-cloud scans. They are shown only in Points mode while CachedOnly is set.
        /// </summary>
        private CADFile[] _cachedScanFiles;

        /// <summary>
        /// Model files for the current mode or open folder; null shows no files. FilterListing
        /// copies from it and SortListing sorts it in place.
        /// </summary>
        private CADFile[] _currentViewingModelFiles;

        /// <summary>
        /// Raised by SetModelFiles and cleared by ClearModelFiles or ClearData. Together with
        /// _projectDataSet it lets SetFilteringState end the initial refresh.
        /// </summary>
        private bool _modelDataSet;

        private bool _cachedModelDataSet;

        public override bool InitialRefreshRequired
        {
            get
            {
                // In Caldedor mode, a refresh is needed until the projects have been fetched or an
                // error was reported.
                if (_currentDataViewMode == EDataViewMode.Caldedor)
                {
                    return !CaldedorManager.Instance.CaldedorProjectsFetched && !CaldedorManager.Instance.CaldedorError;
                }

                return base.InitialRefreshRequired;
            }
        }

        public void SetLibraryManager(LibraryManager libraryManager)
        {
            // The manager must be stored before PrepareData, which does nothing while
            // _libraryManager is null.
            _libraryManager = libraryManager;

            PrepareData(libraryManager.IsPagedMode);

            // Marks the live data dirty, so the next GetCurrentListing in Libraries or Scenery
            // mode prepares it again and rebuilds the view.
            _dataChanged = true;
        }

        public override void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
        {
            // Unsubscribes from the old handler before the base replaces it, so a discarded
            // handler's events no longer reach this instance.
            if (_serverCacheHandler != null)
            {
                _serverCacheHandler.CachedModelListingChanged -= OnCachedModelsListingChanged;
                _serverCacheHandler.CachedScanListingChanged -= OnCachedScansListingChanged;
            }

            base.SetServerCacheHandler(serverCacheHandler);

            if (_serverCacheHandler != null)
            {
                _serverCacheHandler.CachedModelListingChanged += OnCachedModelsListingChanged;
                // Invokes the handler once right after subscribing, so the cached lists are filled
                // now instead of waiting for the first change event.
                OnCachedModelsListingChanged();

                _serverCacheHandler.CachedScanListingChanged += OnCachedScansListingChanged;
                OnCachedScansListingChanged();
            }
        }

        private void OnCachedModelsListingChanged()
        {
            // Each event replaces the whole cached list with the handler's current set, not a
            // difference.
            CADFile[] cachedModels = _serverCacheHandler.GetCachedModels();
            SetCachedModelFiles(cachedModels);
        }

        private void OnCachedScansListingChanged()
        {
            CADFile[] cachedScans = _serverCacheHandler.GetCachedScans();
            SetCachedScanFiles(cachedScans);
        }

        public void SetModelFiles(CADFile[] modelFiles)
        {
            if (modelFiles != null)
            {
                _modelFiles = modelFiles;

                // Non-null input is pushed into the library manager through the non-paged Refresh
                // path.
                PrepareData(false);
            }
            else
            {
                _modelFiles = null;
            }


            // Both branches mark the data as set, even for null. This is why ClearModelFiles
            // resets _modelDataSet afterwards.
            _dataChanged = true;
            _modelDataSet = true;
        }

        public void SetCachedModelFiles(CADFile[] cachedModelFiles)
        {
            _cachedModelFiles = cachedModelFiles;

            // Only the cached flag is raised, so the cached view is rebuilt on the next
            // GetCurrentListing while CachedOnly is on.
            _cachedDataChanged = true;
            _cachedModelDataSet = true;
        }

        public void SetCachedScanFiles(CADFile[] cachedScanFiles)
        {
            // Raises no dirty flag. Scans are read only when ChangeViewMode runs in Points mode.
            _cachedScanFiles = cachedScanFiles;
        }

        public void ClearModelFiles()
        {
            SetModelFiles(null);
            // Runs after SetModelFiles(null), which sets the flag to true, so clearing leaves the
            // models marked as not yet received.
            _modelDataSet = false;
        }

        public void ChangeViewMode(EDataViewMode newViewMode, bool retainCurrentFolder = false)
        {
            // The open folder is kept only when the mode stays the same and retention is asked
            // for. For example, Libraries to Libraries with retain keeps it, but Libraries to
            // Scenery with retain still drops it.
            if (_currentDataViewMode != newViewMode || retainCurrentFolder == false)
            {
                _currentFolder = null;
            }

            _currentViewingProjectFolders = null;
            _currentViewingModelFiles = null;
            _currentDataViewMode = newViewMode;

            bool cachedOnly = _filterOptions.CachedOnly;

            switch (_currentDataViewMode)
            {
                case EDataViewMode.Libraries:
                    // With no library manager the method returns before ForceFilterListing, so the
                    // shown listing stays as it was.
                    if (_libraryManager == null)
                    {
                        return;
                    }

                    _currentViewingProjectFolders = _libraryManager.GetLibraryProjectFolders(cachedOnly);

                    // Reopens the kept folder by matching its name against the freshly fetched
                    // folders, because the folder objects are rebuilt when the data is prepared
                    // again.
                    if (_currentFolder != null)
                    {
                        for (int i = 0; i < _currentViewingProjectFolders.Length; i++)
                        {
                            if (_currentViewingProjectFolders[i].Name == _currentFolder.Name)
                            {
                                OpenProject(_currentViewingProjectFolders[i]);
                                // OpenProject already runs ForceFilterListing, so this returns
                                // early to avoid filtering twice.
                                return;
                            }
                        }

                        // The kept folder no longer exists in the new data, so the view falls back
                        // to the root folder list.
                        _currentFolder = null;
                    }

                    break;
                case EDataViewMode.Loaded:
                    _currentViewingModelFiles = BaseComponentManager.Instance.LoadedFiles;
                    break;
                case EDataViewMode.Recent:
                    _currentViewingModelFiles = BaseComponentManager.Instance.RecentFiles;
                    break;
                case EDataViewMode.Scenery:
                    // FilterSceneryFiles gives back the folder to open. If that is null,
                    // OpenProject(null) shows the scenery root files and folders.
                    _currentFolder = _libraryManager.FilterSceneryFiles(_projectFolders, cachedOnly, _currentFolder);

                    OpenProject(_currentFolder);
                    break;
                case EDataViewMode.Points:
                    // The CachedOnly filter picks the cached scan list over the point clouds
                    // reported by PointCloudManager.
                    if (cachedOnly == true)
                    {
                        _currentViewingModelFiles = _cachedScanFiles;
                    }
                    else
                    {
                        _currentViewingModelFiles = PointCloudManager.Instance.GetPointCloudFiles().ToArray();
                    }

                    break;
                case EDataViewMode.Posed:
                    _currentViewingModelFiles = Tallafen.ProductionLayout.PoseableModelManager.Instance.GetPoseableModels();
                    break;
                case EDataViewMode.Caldedor:
                    _currentViewingModelFiles = DalriRa.CaldedorManager.Instance.GetCaldedorProjects();
                    break;
            }

            // Every mode that reaches this point rebuilds the visible listing from the arrays set
            // above.
            ForceFilterListing();
        }

        public override void ClearData()
        {
            base.ClearData();
            _modelFiles = null;
            _currentViewingModelFiles = null;
            _modelDataSet = false;
        }

        public override bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
        {
            // The initial refresh ends only once both the project data and the model data have
            // arrived.
            if (InitialRefreshRequired && _projectDataSet && _modelDataSet)
            {
                _initialRefreshRequired = false;
            }

            // The base reports whether the new options need a refresh.
            bool refresh = base.SetFilteringState(selectableListingFilterOptions);

            // When data is pending, filtering now is skipped, because GetCurrentListing will
            // prepare the data again and filter then.
            if (refresh && !_dataChanged)
            {
                ForceFilterListing();
            }

            return refresh;
        }

        public override void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
        {
            // Using the filter options to specify if we are viewing the root of the project tab
            if (_filterOptions.ProjectsListing != selectableListingFilterOptions.ProjectsListing && selectableListingFilterOptions.ProjectsListing == false)
            {
                // Returns to the root view when ProjectsListing turns from true to false.
                OpenProject(null);
            }

            bool shouldSortListing = false;
            // The sort type is compared before the base call replaces _filterOptions with the new
            // options.
            if (_filterOptions.SortType != selectableListingFilterOptions.SortType)
            {
                shouldSortListing = true;
            }

            // The base is always asked to refresh here; whether this class filters is decided
            // separately by refreshFilter below.
            base.ChangeFilterState(selectableListingFilterOptions, true);

            if (shouldSortListing)
            {
                // Sorting comes before filtering, so the filtered listing takes on the new order.
                SortListing();
            }

            if (refreshFilter)
            {
                FilterListing();
            }
        }

        /// <summary>
        /// Only the Scenery and Loaded views are rebuilt here. Calls in the other modes do nothing.
        /// </summary>
        public override void ForceRefreshCurrentListing()
        {
            if (_currentDataViewMode == EDataViewMode.Scenery)
            {
                bool cachedOnly = _filterOptions.CachedOnly;
                _currentFolder = _libraryManager.FilterSceneryFiles(_projectFolders, cachedOnly, _currentFolder);

                OpenProject(_currentFolder);
            }
            else if (_currentDataViewMode == EDataViewMode.Loaded)
            {
                _currentViewingModelFiles = BaseComponentManager.Instance.LoadedFiles;
                ForceFilterListing();
            }
        }

        public override ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
        {
            if (_currentDataViewMode == EDataViewMode.Libraries || _currentDataViewMode == EDataViewMode.Scenery)
            {
                bool cachedOnly = _filterOptions.CachedOnly;

                // If the required cached switch just occurred, and the current filter state has cached data, then refresh the current data view
                if ((cachedOnly == true && _cachedDataChanged == true) || (cachedOnly == false && _dataChanged == true))
                {
                    PrepareData(usePagedFolderSanitization);

                    // Passing retain=true keeps the user inside the folder they were browsing
                    // after the data is rebuilt.
                    ChangeViewMode(_currentDataViewMode, true);

                    if (cachedOnly == true)
                    {
                        _cachedDataChanged = false;
                    }
                    else
                    {
                        _dataChanged = false;
                    }
                }
                else if ((cachedOnly == true && _currentlyShowingCachedSelectables == false) || (cachedOnly == false && _currentlyShowingCachedSelectables == true))
                {
                    _currentFolder = GetCurrentProjectInCurrentListing();
                    OpenProject(_currentFolder);
                }

                // Records which data set is shown, so the next call can tell that CachedOnly has
                // been switched.
                SetCurrentlyShowingCachedSelectables(cachedOnly);
            }
            else
            {
                // Views that are not folder trees are rebuilt on every call from their managers.
                ChangeViewMode(_currentDataViewMode);
            }

            return base.GetCurrentListing(usePagedFolderSanitization);
        }

        protected override void PrepareListingForPagedRequest()
        {
            if (_currentDataViewMode == EDataViewMode.Libraries || _currentDataViewMode == EDataViewMode.Scenery)
            {
                // Rebuilds through the paged web path but leaves _dataChanged set, so
                // GetCurrentListing still prepares the data again later.
                if (_dataChanged == true)
                {
                    PrepareData(true);

                    ChangeViewMode(_currentDataViewMode, true);
                }
            }
        }

        public override bool PageBackAvailable()
        {
            // Going back is possible only inside a folder of a folder-tree view.
            if ((_currentDataViewMode == EDataViewMode.Libraries || _currentDataViewMode == EDataViewMode.Scenery) && _currentFolder != null)
            {
                return true;
            }

            return false;
        }

        public override void PageBack()
        {
            // Expects _currentFolder to be non-null, which is what PageBackAvailable reports. A
            // top-level folder returns to the root view.
            if (_currentFolder.ParentFolder != null)
            {
                OpenProject(_currentFolder.ParentFolder);
            }
            else
            {
                OpenProject(null);
            }
        }

        public override void OpenProjectFolder(ProjectFolder projectFolder)
        {
            OpenProject(projectFolder);
        }

        protected override void PrepareData(bool usePagedLogicForFolders)
        {
            // Does nothing until SetLibraryManager has supplied a manager.
            if (_libraryManager != null)
            {
                // Cached mode refreshes from the cached files. Live mode either fetches libraries
                // from the web (paged) or refreshes from _modelFiles.
                if (_filterOptions.CachedOnly == true)
                {
                    _libraryManager.RefreshCache(ref _cachedModelFiles);
                }
                else
                {
                    if (usePagedLogicForFolders == true)
                    {
                        _libraryManager.ObtainComponentLibrariesFromWeb();
                    }
                    else
                    {
                        _libraryManager.Refresh(ref _modelFiles);
                    }
                }
            }
        }

        protected override void OpenProject(ProjectFolder projectFolder)
        {
            bool cachedOnly;
            // A null folder means the root view. What that root holds depends on the mode.
            if (projectFolder == null)
            {
                cachedOnly = _filterOptions.CachedOnly;

                _currentFolder = null;

                switch (_currentDataViewMode)
                {
                    case EDataViewMode.Libraries:
                        _currentViewingProjectFolders = null;

                        if (_libraryManager != null)
                        {
                            _currentViewingProjectFolders = _libraryManager.GetLibraryProjectFolders(cachedOnly);
                        }

                        // The library root lists folders only, with no loose files.
                        _currentViewingModelFiles = null;
                        break;
                    case EDataViewMode.Scenery:
                        // Runs the scenery filter without a folder, so that the filtered root
                        // files and root folders match the current cached setting.
                        _libraryManager.FilterSceneryFiles(_projectFolders, cachedOnly, null);
                        _currentViewingModelFiles = _libraryManager.GetFilteredSceneryFiles(cachedOnly);
                        _currentViewingProjectFolders = _libraryManager.GetRootSceneryFolders(cachedOnly);
                        break;
                }
            }
            else
            {
                _currentFolder = projectFolder;
                _currentViewingProjectFolders = projectFolder.GetSubFolders();

                ModelListingSelectable[] projectSelectables = projectFolder.GetProjectSelectables();
                // Each selectable in the folder must be a CADFile, or the cast throws.
                _currentViewingModelFiles = Array.ConvertAll(projectSelectables, item => (CADFile)item);
            }

            ForceFilterListing();
        }

        protected override List<ProjectFolder> GetFilteredProjects()
        {
            List<ProjectFolder> filteredProjects = new List<ProjectFolder>();

            // Folders appear only in Libraries mode, or in Scenery mode with ProjectsListing set.
            // Every other case yields an empty list.
            if ((_filterOptions.ProjectsListing && _currentDataViewMode == EDataViewMode.Scenery) || _currentDataViewMode == EDataViewMode.Libraries)
            {
                if (_currentViewingProjectFolders != null)
                {
                    filteredProjects.AddRange(_currentViewingProjectFolders);
                }
            }

            return filteredProjects;
        }

        protected override void FilterListing()
        {
            // The cache manager is fetched on first use and then reused.
            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }

            List<ModelListingSelectable> filteredList = new List<ModelListingSelectable>();
            List<ProjectFolder> filteredProjects = GetFilteredProjects();
            List<CADFile> filteredModels = new List<CADFile>();

            // Files are left out only at the Scenery root while ProjectsListing is set, where only
            // folders are shown.
            if (!_filterOptions.ProjectsListing || _currentDataViewMode != EDataViewMode.Scenery || _currentFolder != null)
            {
                if (_currentViewingModelFiles != null)
                {
                    filteredModels.AddRange(_currentViewingModelFiles);
                }
            }

            // If we're looking at Libraries or Scenery with ProjectsListin enabled, also add the filtered projects
            if ((_filterOptions.ProjectsListing && _currentDataViewMode == EDataViewMode.Scenery) || _currentDataViewMode == EDataViewMode.Libraries)
            {
                if (filteredProjects.Count > 0)
                {
                    filteredList.AddRange(filteredProjects);
                }
            }

            if (string.IsNullOrEmpty(_filterOptions.FilterString) == false && _filterOptions.FilterStringEnabled == true)
            {
                // Walks backwards so that RemoveAt does not shift items that are still to be
                // checked.
                for (int i = filteredModels.Count - 1; i >= 0; i--)
                {
                    // Is the filter string within the model being filtered
                    if (filteredModels[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.InvariantCultureIgnoreCase) < 0)
                    {
                        filteredModels.RemoveAt(i);
                    }
                }
            }

            // Folders come first in the listing, followed by the files that remain.
            filteredList.AddRange(filteredModels);
            SetCurrentListing(filteredList.ToArray());
        }

        protected override void SortListing()
        {
            SortProjects();

            if (_currentViewingModelFiles != null && _currentViewingModelFiles.Length > 0)
            {
                // Sorts the source array in place. The visible listing changes only when
                // FilterListing runs afterwards.
                Array.Sort(_currentViewingModelFiles, new CADFileSorter(_filterOptions.SortType));
            }
        }
    }
}
