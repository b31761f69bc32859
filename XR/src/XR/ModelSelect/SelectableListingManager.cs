/*
 * Keeps two folder trees built from one project listing, a main tree and a cached tree, and leaves
 * data preparation, opening, filtering and sorting to subclasses through four abstract steps.
 * SetProjects, or the Reset methods that read ListingManager's listing, clone the flat folder
 * array into a tree, index it by Guid, link children to parents and collect the roots. The
 * filter's CachedOnly option decides which tree sanitization, count refresh and current-folder
 * lookup use. Change flags tell subclasses when to rebuild, and paged requests run PrepareData and
 * SortListing before the query goes to PagedListingManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ManageCache;

namespace XR.ModelSelect
{
    public abstract class SelectableListingManager
    {
        #region Fields

        public virtual bool InitialRefreshRequired { get { return _initialRefreshRequired; } }
        public bool DataChanged { get { return _dataChanged; } }
        public bool CachedDataChanged { get { return _cachedDataChanged; } }
        public ProjectFolder CurrentFolder { get { return _currentFolder; } }

        protected FileCacheManager _cacheManager;
        /// <summary>
        /// Main tree: every folder from the listing as a flat array; _rootFolders holds the folders
        /// with no parent and _projectFolderDictionary indexes all of them by Id.
        /// </summary>
        protected ProjectFolder[] _projectFolders;
        /// <summary>
        /// Cached tree: a separate set of clones of the same listing with its own roots and
        /// dictionary, used instead of the main tree when the filter is CachedOnly.
        /// </summary>
        protected ProjectFolder[] _cachedProjectFolders;
        protected ProjectFolder[] _currentViewingProjectFolders;
        protected ProjectFolder _currentFolder;
        protected ProjectFolder[] _rootFolders;
        protected ProjectFolder[] _cachedRootFolders;
        /// <summary>
        /// The folder named or typed "Common"; after EstablishProjects it points at the main tree's
        /// clone, because that tree is copied last.
        /// </summary>
        protected ProjectFolder _commonFolder;
        protected Dictionary<Guid, ProjectFolder> _projectFolderDictionary = new Dictionary<Guid, ProjectFolder>();
        protected Dictionary<Guid, ProjectFolder> _cachedProjectFolderDictionary = new Dictionary<Guid, ProjectFolder>();
        /// <summary>
        /// True after SetProjects, false after ClearProjects or ClearData.
        /// </summary>
        protected bool _projectDataSet;
        protected bool _initialRefreshRequired = true;
        protected bool _dataChanged;
        protected bool _cachedDataChanged;
        protected SelectableListingFilterOptions _filterOptions = new SelectableListingFilterOptions();
        protected ServerCacheHandler _serverCacheHandler;

        private ModelListingSelectable[] _currentListing;
        private int _currentListingCount;
        protected bool _currentlyShowingCachedSelectables;

        #endregion

        public SelectableListingManager()
        {
            _cacheManager = Managers.Get<FileCacheManager>();
        }

        #region Public Methods

        public void SetInitialRefreshState(bool state)
        {
            _initialRefreshRequired = state;
        }

        public virtual void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
        {
            _serverCacheHandler = serverCacheHandler;
        }

        public virtual void SetProjects(ProjectFolder[] projectFolders)
        {
            _commonFolder = null;
            EstablishProjects(projectFolders);
            // Both change flags are set because EstablishProjects rebuilds both trees.
            _dataChanged = true;
            _cachedDataChanged = true;
            _projectDataSet = true;
        }

        public virtual void ClearProjects()
        {
            // Goes through SetProjects so that both trees and dictionaries are emptied, then
            // undoes the _projectDataSet flag that SetProjects has just set.
            SetProjects(null);
            _projectDataSet = false;
        }

        /// <summary>
        /// Clears only the main listing state and the filter; the cached tree, root arrays and
        /// _cachedDataChanged are left as they are.
        /// </summary>
        public virtual void ClearData()
        {
            _currentFolder = null;
            _initialRefreshRequired = true;
            _dataChanged = true;
            _currentListing = null;
            _currentListingCount = 0;
            _projectFolders = null;
            _currentViewingProjectFolders = null;
            _projectDataSet = false;
            _filterOptions = new SelectableListingFilterOptions();
        }

        /// <summary>
        /// Returns true when the new options differ from the current ones by Equals; the options
        /// are stored as a copy either way, so later changes to the caller's object do not alter
        /// this manager's filter.
        /// </summary>
        public virtual bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
        {
            bool filterOptionsChanged = false;

            if (!_filterOptions.Equals(selectableListingFilterOptions))
            {
                filterOptionsChanged = true;
            }

            _filterOptions = new SelectableListingFilterOptions(selectableListingFilterOptions);

            return filterOptionsChanged;
        }

        /// <summary>
        /// The base only stores a copy of the options and does not read refreshFilter.
        /// </summary>
        public virtual void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
        {
            _filterOptions = new SelectableListingFilterOptions(selectableListingFilterOptions);
        }

        public void SetCurrentlyShowingCachedSelectables(bool showingCachedSelectables)
        {
            _currentlyShowingCachedSelectables = showingCachedSelectables;
        }

        public virtual void ForceRefreshCurrentListing()
        {
        }

        public virtual void ForceFilterListing()
        {
            SortListing();
            FilterListing();
        }

        /// <summary>
        /// Reading the listing counts as the first refresh, so InitialRefreshRequired turns false;
        /// the base ignores usePagedFolderSanitization.
        /// </summary>
        public virtual ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
        {
            _initialRefreshRequired = false;
            return _currentListing;
        }

        public virtual void RequestCurrentListingPageAsync(BaseListingPageQuery query, Action<ListingPageResult> onComplete)
        {
            // A duplicate query returns early, and its onComplete callback is never called.
            if (PagedListingManager.Instance.IsQueryCurrentlyBeingProcessed(query))
            {
                Debug.Log("This Page Query is already being processed, so this new request will be ignored");
                return;
            }

            PrepareListingForPagedRequest();

            // The folders that pass GetFilteredProjects are handed to the query before the page is
            // fetched.
            query.UpdateQueryWithFoldersAlreadyOnPage(GetFilteredProjects());

            PagedListingManager.Instance.AcquireListingPageAsync(query, onComplete);
        }

        protected virtual void PrepareListingForPagedRequest()
        {
            // Rebuilds only when data has changed; the base does not clear _dataChanged here.
            if (_dataChanged)
            {
                PrepareData(true);
                SortListing();
            }
        }

        public virtual bool PageBackAvailable()
        {
            return false;
        }

        public virtual void PageBack()
        {
        }

        public virtual void OpenProjectFolder(ProjectFolder projectFolder)
        {

        }
        #endregion

        #region Protected Methods

        protected abstract void PrepareData(bool usePagedLogicForFolders);
        protected abstract void OpenProject(ProjectFolder projectFolder);
        protected abstract void FilterListing();
        protected abstract void SortListing();

        /// <summary>
        /// The cached dictionary is cleared first, because CopyProjects only adds Ids it has not
        /// seen; without the Clear, entries from the previous listing would be kept instead of the
        /// new clones.
        /// </summary>
        protected void EstablishProjects(ProjectFolder[] projectFolders)
        {
            _cachedProjectFolderDictionary.Clear();
            CopyProjects(projectFolders, ref _cachedProjectFolders, ref _cachedProjectFolderDictionary);
            LinkProjectFolders(ref _cachedProjectFolders, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);

            _projectFolderDictionary.Clear();
            CopyProjects(projectFolders, ref _projectFolders, ref _projectFolderDictionary);
            LinkProjectFolders(ref _projectFolders, ref _projectFolderDictionary, ref _rootFolders);

            // Runs after both copies, so it marks whichever folder CopyProjects recorded last as
            // common.
            AssignCommonFolders();
        }

        /// <summary>
        /// Rebuilds only the main tree from the server listing and leaves the cached tree
        /// untouched.
        /// </summary>
        protected void ResetProjectsListing()
        {
            _projectFolderDictionary.Clear();
            CopyProjects(ListingManager.Instance.ProjectFolders, ref _projectFolders, ref _projectFolderDictionary);
            LinkProjectFolders(ref _projectFolders, ref _projectFolderDictionary, ref _rootFolders);

            AssignCommonFolders();
        }

        /// <summary>
        /// Rebuilds the cached tree from the server listing in the same way and leaves the main
        /// tree untouched; _commonFolder then points at the cached clone if the listing has one.
        /// </summary>
        protected void ResetCachedProjectsListing()
        {
            ProjectFolder[] serverProjectListing = ListingManager.Instance.ProjectFolders;
            _cachedProjectFolderDictionary.Clear();
            CopyProjects(serverProjectListing, ref _cachedProjectFolders, ref _cachedProjectFolderDictionary);
            LinkProjectFolders(ref _cachedProjectFolders, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);

            AssignCommonFolders();
        }

        protected void CopyProjects(ProjectFolder[] projectFolders, ref ProjectFolder[] targetCollection, ref Dictionary<Guid, ProjectFolder> targetDictionary)
        {
            // A null input sets the target array to null and leaves the already-cleared dictionary
            // empty, so LinkProjectFolders later yields an empty root array.
            if (projectFolders == null)
            {
                targetCollection = null;
                return;
            }

            int count = projectFolders.Length;
            targetCollection = new ProjectFolder[count];

            for (int i = 0; i < count; i++)
            {
                // Each tree gets its own instances from Clone, so the parent and child links added
                // by LinkProjectFolders are set on that tree's objects only.
                targetCollection[i] = projectFolders[i].Clone();
                // With duplicate Ids, the first clone goes into the dictionary and the later ones
                // stay only in the array; a later duplicate cannot become the common folder.
                if (!targetDictionary.ContainsKey(targetCollection[i].Id))
                {
                    targetDictionary.Add(targetCollection[i].Id, targetCollection[i]);

                    if (targetCollection[i].Name == "Common" || targetCollection[i].Type == "Common")
                    {
                        _commonFolder = targetCollection[i];
                    }
                }
            }
        }

        /// <summary>
        /// Every non-empty ParentId must name a folder in targetDictionary, or the indexer throws
        /// KeyNotFoundException. For example, with A (no parent) and B (parent A), B gets A as
        /// parent, A gets B as sub-folder, and only A is returned as a root.
        /// </summary>
        protected void LinkProjectFolders(ref ProjectFolder[] projectFolders, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] rootFoldersCollection)
        {
            List<ProjectFolder> rootFolders = new List<ProjectFolder>();
            if(projectFolders != null)
            {
                for (int i = 0; i < projectFolders.Length; i++)
                {
                    Guid parentId = projectFolders[i].ParentId;
                    if (parentId != Guid.Empty)
                    {
                        projectFolders[i].SetParentFolder(targetDictionary[parentId]);
                        targetDictionary[parentId].AddSubFolder(projectFolders[i]);
                    }
                    else
                    {
                        rootFolders.Add(projectFolders[i]);
                    }
                }
            }
            // Always assigns a new array, so a null or empty input gives zero roots instead of
            // null.
            rootFoldersCollection = rootFolders.ToArray();
        }

        protected void SetCurrentListing(ModelListingSelectable[] currentListing)
        {
            _currentListing = currentListing;
            if (currentListing != null)
            { _currentListingCount = currentListing.Length; }
            else
            { _currentListingCount = 0; }
        }

        /// <summary>
        /// With CachedOnly the cached roots are sanitized and paged logic is always off; otherwise
        /// the main roots use the caller's usePagedLogic.
        /// </summary>
        protected virtual void SanitizeProjectFolders(EModelListingSelectableType type, bool usePagedLogic)
        {
            if (_filterOptions.CachedOnly)
            {
                SanitizeProjectFolders(type, ref _cachedRootFolders, false);
            }
            else
            {
                SanitizeProjectFolders(type, ref _rootFolders, usePagedLogic);
            }
        }

        private void SanitizeProjectFolders(EModelListingSelectableType type, ref ProjectFolder[] rootFoldersCollection, bool usePagedLogic)
        {
            if (rootFoldersCollection == null)
            {
                // A missing tree becomes an empty array, so later readers of the roots need not
                // check for null.
                rootFoldersCollection = new ProjectFolder[0];
                return;
            }

            List<ProjectFolder> folders = new List<ProjectFolder>(rootFoldersCollection);
            // Walks backwards so that RemoveAt does not shift folders that have not been visited
            // yet.
            for (int i = folders.Count - 1; i >= 0; i--)
            {
                // SanitizeProjectFolder returns true when the folder should leave the root list.
                bool removeFolder = folders[i].SanitizeProjectFolder(type, usePagedLogic);
                if (removeFolder)
                {
                    folders.RemoveAt(i);
                }
            }
            rootFoldersCollection = folders.ToArray();
        }

        /// <summary>
        /// Picks the tree by CachedOnly, the same way sanitization does, so counts are refreshed on
        /// the tree that was sanitized.
        /// </summary>
        protected void RefreshProjectFoldersCounts()
        {
            if (_filterOptions.CachedOnly)
            {
                RefreshProjectFoldersCounts(ref _cachedRootFolders);
            }
            else
            {
                RefreshProjectFoldersCounts(ref _rootFolders);
            }
        }

        private void RefreshProjectFoldersCounts(ref ProjectFolder[] rootFoldersCollection)
        {
            if (rootFoldersCollection == null)
            {
                return;
            }

            for (int i = 0; i < rootFoldersCollection.Length; i++)
            {
                // Only roots are called here; RefreshChildCounts takes care of what lies below
                // each of them.
                rootFoldersCollection[i].RefreshChildCounts();
            }
        }

        protected ProjectFolder GetCurrentProjectInCurrentListing()
        {
            if (_filterOptions.CachedOnly)
            {
                return GetCurrentProjectInListing(ref _cachedProjectFolderDictionary);
            }
            else
            {
                return GetCurrentProjectInListing(ref _projectFolderDictionary);
            }
        }

        /// <summary>
        /// Looks up the current folder by Id, so a folder object from either tree maps to its
        /// counterpart in the chosen tree. It returns null when there is no current folder, the Id
        /// is absent, or that folder has no selectables.
        /// </summary>
        private ProjectFolder GetCurrentProjectInListing(ref Dictionary<Guid, ProjectFolder> targetDictionary)
        {
            if (_currentFolder == null)
            {
                return null;
            }
            if(targetDictionary.ContainsKey(_currentFolder.Id) 
                && targetDictionary[_currentFolder.Id].SelectableCount > 0 )
            {
                return targetDictionary[_currentFolder.Id];
            }
            return null;
        }

        protected virtual List<ProjectFolder> GetFilteredProjects()
        {
            List<ProjectFolder> filteredProjects = new List<ProjectFolder>();

            // Folders are listed only when the ProjectsListing option is on; otherwise common
            // filtering starts from an empty list.
            if (_filterOptions.ProjectsListing && _currentViewingProjectFolders != null)
            {
                filteredProjects.AddRange(_currentViewingProjectFolders);
            }

            // ShowOnlyCommonFiles takes priority over ShowCommonFiles, and both only affect the
            // root view (no current folder); inside a folder the list is returned unfiltered.
            if (_filterOptions.ShowOnlyCommonFiles)
            {
                if (_currentFolder == null)
                {
                    // Walks backwards so that removals do not skip the next entry.
                    for (int i = filteredProjects.Count - 1; i >= 0; i--)
                    {
                        if (!filteredProjects[i].IsCommonFolder)
                        {
                            filteredProjects.RemoveAt(i);
                        }
                    }
                }
            }
            else if (!_filterOptions.ShowCommonFiles)
            {
                if (_currentFolder == null)
                {
                    for (int i = 0; i < filteredProjects.Count; i++)
                    {
                        if (filteredProjects[i].IsCommonFolder)
                        {
                            filteredProjects.RemoveAt(i);
                        }
                    }
                }
            }

            return filteredProjects;
        }

        protected void SortProjects()
        {
            if (_currentViewingProjectFolders == null || _currentViewingProjectFolders.Length == 0)
            {
                return;
            }
            // Sorts the viewing array in place with the comparer that ProjectFolderSorter builds
            // from SortType; a null or empty array is left alone.
            Array.Sort(_currentViewingProjectFolders, new ProjectFolderSorter(_filterOptions.SortType));
        }

        private void AssignCommonFolders()
        {
            // Does nothing when no listing so far has had a folder named or typed "Common".
            if(_commonFolder == null)
            {
                return;
            }
            _commonFolder.SetIsCommonFolder(true);
        }


        #endregion
    }
}
