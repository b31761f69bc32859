/*
 * Builds the browsable guide listing from guides set by the server and a cached guide list pushed
 * by the server cache handler. Setters store data and raise dirty flags; GetCurrentListing
 * rebuilds the folder tree through PrepareData, sorts and filters, and clears only the flag for
 * the source shown. OpenProject picks the folders and guides in view, and FilterListing produces
 * folders first, then guides. Guides carry their own folder id and folder name, so no model lookup
 * is involved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XR.ModelSelect
{
    #region Public Classes
    /// <summary>
    /// _filterOptions.CachedOnly chooses between the server fields and the cached fields in each
    /// rebuild, open and filter step.
    /// </summary>
    public class GuideListingManager : SelectableListingManager
    {
        #region Private Member Data
        /// <summary>
        /// Guides as last set from the server; null after ClearData.
        /// </summary>
        Guide[] _guideFiles;
        /// <summary>
        /// Guides from the server cache handler, read only in CachedOnly mode.
        /// </summary>
        Guide[] _cachedGuideFiles;
        /// <summary>
        /// Set when server guides arrive; together with project data it releases the initial
        /// refresh.
        /// </summary>
        bool _guideDataSet;
        bool _cachedGuideDataSet;
        #endregion

        #region Protected Member Data
        // These can reference a cached value of selectables or files on the server
        Guide[] _currentViewingGuideFiles;
        #endregion

        #region Public Functions
        /// <summary>
        /// Moves the cached-guide subscription to the new handler. The old handler is unsubscribed
        /// before the base call, and the current cached list is pulled once before subscribing so
        /// it is available at once.
        /// </summary>
        public override void SetServerCacheHandler(XR.ManageCache.ServerCacheHandler serverCacheHandler)
        {
            if (_serverCacheHandler != null)
            {
                _serverCacheHandler.CachedGuideListingChanged -= OnCachedGuidesListingChanged;
            }

            base.SetServerCacheHandler(serverCacheHandler);
            if (_serverCacheHandler != null)
            {
                OnCachedGuidesListingChanged();
                _serverCacheHandler.CachedGuideListingChanged += OnCachedGuidesListingChanged;
            }
        }

        /// <summary>
        /// Stores server guides and marks server data dirty for the next GetCurrentListing; a null
        /// array also counts as set.
        /// </summary>
        public void SetGuideFiles(Guide[] guideFiles)
        {
            _guideFiles = guideFiles;
            _dataChanged = true;
            _guideDataSet = true;
        }

        /// <summary>
        /// Only the cached dirty flag is raised, so a server-mode listing is not rebuilt.
        /// </summary>
        public void SetCachedGuideFiles(Guide[] cachedGuideFiles)
        {
            _cachedGuideFiles = cachedGuideFiles;
            _cachedDataChanged = true;
            _cachedGuideDataSet = true;
        }

        /// <summary>
        /// Only server guides are cleared; cached guides and the current view are kept.
        /// </summary>
        public override void ClearData()
        {
            base.ClearData();
            _guideFiles = null;
            _guideDataSet = false;
        }

        /// <summary>
        /// The initial refresh is released only once projects and guides have both been set. A
        /// changed filter is applied at once when no rebuild is pending; otherwise the next
        /// GetCurrentListing rebuilds and filters together.
        /// </summary>
        public override bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
        {
            if (InitialRefreshRequired)
            {
                if (_projectDataSet &&
                    _guideDataSet)
                {
                    _initialRefreshRequired = false;
                }
            }

            var filterStateChanged = base.SetFilteringState(selectableListingFilterOptions);
            if (filterStateChanged &&
                !_dataChanged)
            {
                ForceFilterListing();
            }

            return filterStateChanged;
        }

        /// <summary>
        /// Returns to the root when project listing is turned off, or when common files become
        /// hidden while a common folder is open. A changed SortType triggers a resort after the
        /// base call, so the new sort order is used.
        /// </summary>
        public override void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
        {
            if (((_filterOptions.ProjectsListing != selectableListingFilterOptions.ProjectsListing) && !selectableListingFilterOptions.ProjectsListing) ||
                ((_filterOptions.ShowCommonFiles != selectableListingFilterOptions.ShowCommonFiles) && !selectableListingFilterOptions.ShowCommonFiles && selectableListingFilterOptions.ProjectsListing && _currentFolder != null && _currentFolder.IsCommonFolder))
            {
                OpenProject(null);
            }

            var resortTheSelectables = false;
            if (_filterOptions.SortType != selectableListingFilterOptions.SortType)
            {
                resortTheSelectables = true;
            }

            base.ChangeFilterState(selectableListingFilterOptions, true);
            if (resortTheSelectables)
            {
                SortListing();
            }
            if (refreshFilter)
            {
                FilterListing();
            }
        }

        /// <summary>
        /// Rebuilds only when the shown source's dirty flag is set, and clears only that flag.
        /// Switching source with no pending rebuild just reopens the matching project in the other
        /// tree.
        /// </summary>
        public override XR.External.ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
        {
            var usingCachedSelectables = _filterOptions.CachedOnly;

            if ((usingCachedSelectables && _cachedDataChanged) ||
                (!usingCachedSelectables && _dataChanged))
            {
                PrepareData(usePagedFolderSanitization);
                SortListing();
                FilterListing();

                if (usingCachedSelectables)
                {
                    _cachedDataChanged = false;
                }
                else
                {
                    _dataChanged = false;
                }
            }
            else if ((usingCachedSelectables && !_currentlyShowingCachedSelectables) ||
                    (!usingCachedSelectables && _currentlyShowingCachedSelectables))
            {
                _currentFolder = GetCurrentProjectInCurrentListing();
                OpenProject(_currentFolder);
            }

            SetCurrentlyShowingCachedSelectables(usingCachedSelectables);

            return base.GetCurrentListing(usePagedFolderSanitization);
        }

        public override bool PageBackAvailable()
        {
            return (_currentFolder != null);
        }

        /// <summary>
        /// Valid only while a folder is open, as PageBackAvailable reports; goes to the parent
        /// folder or to the root.
        /// </summary>
        public override void PageBack()
        {
            if (_currentFolder.ParentFolder != null)
            {
                OpenProject(_currentFolder.ParentFolder);
            }
            else
            {
                OpenProject(null);
            }
        }

        public override void OpenProjectFolder(XR.External.ProjectFolder projectFolder)
        {
            OpenProject(projectFolder);
        }
        #endregion

        #region Protected Functions
        /// <summary>
        /// Rebuilds the active source's folder tree, sanitizes and recounts it, then finds and
        /// reopens the open folder in the new tree, which also refilters.
        /// </summary>
        protected override void PrepareData(bool usePagedLogicForFolders)
        {
            if (_filterOptions.CachedOnly)
            {
                ResetCachedProjectsListing();

                AssignGuideFiles(ref _cachedGuideFiles, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);
            }
            else
            {
                ResetProjectsListing();
                AssignGuideFiles(ref _guideFiles, ref _projectFolderDictionary, ref _rootFolders);
            }
            
            SanitizeProjectFolders(XR.External.EModelListingSelectableType.Guide, usePagedLogicForFolders);
            RefreshProjectFoldersCounts();

            _currentFolder = GetCurrentProjectInCurrentListing();
            OpenProject(_currentFolder);
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Adds each guide to the folder with its FolderId, creating folders named after the
        /// guide's Folder. New folders are prepended in first-seen order, so roots [A] with new X
        /// then Y become [X, Y, A]. targetRootFolders is passed by ref because it is reassigned.
        /// </summary>
        void AssignGuideFiles(ref Guide[] guideFiles, ref Dictionary<Guid, External.ProjectFolder> targetDictionary, ref External.ProjectFolder[] targetRootFolders)
        {
            // Populate each project folder with their appropriate guides
            if (guideFiles != null)
            {
                var rootFolderToAdds = new List<XR.External.ProjectFolder>();
                for (int i = 0; i < guideFiles.Length; i++)
                {
                    // Check how to sort the content
                    var folderId = guideFiles[i].FolderId;

                    // If we found a filter we havent come across before create it in the directory
                    if (!targetDictionary.ContainsKey(folderId))
                    {
                        var folderName = guideFiles[i].Folder;
                        var projectFolder = new External.ProjectFolder
                        {
                            Name = folderName,
                            Id = folderId,
                            Type = folderName,
                            Description = folderName
                        };

                        targetDictionary.Add(folderId, projectFolder);
                        rootFolderToAdds.Add(projectFolder);
                    }

                    targetDictionary[folderId].AddProjectSelectable(guideFiles[i]);
                }

                if (rootFolderToAdds.Count > 0)
                {
                    // Put the new folders in front of the original folders
                    rootFolderToAdds.AddRange(targetRootFolders);
                    targetRootFolders = rootFolderToAdds.ToArray();
                }
            }
        }

        /// <summary>
        /// Null shows the active source's roots and all its guides; a folder shows its subfolders
        /// and its own selectables, which must all be Guide for the cast. A forced refilter
        /// follows.
        /// </summary>
        protected override void OpenProject(XR.External.ProjectFolder projectFolder)
        {
            if (projectFolder == null)
            {
                var usingCachedSelectables = _filterOptions.CachedOnly;
                _currentFolder = null;
                _currentViewingProjectFolders = usingCachedSelectables ? _cachedRootFolders : _rootFolders;
                _currentViewingGuideFiles = usingCachedSelectables ? _cachedGuideFiles : _guideFiles;
            }
            else
            {
                _currentFolder = projectFolder;
                _currentViewingProjectFolders = projectFolder.GetSubFolders();
                var guideListingSelectables = projectFolder.GetProjectSelectables();
                _currentViewingGuideFiles = Array.ConvertAll(guideListingSelectables, item => (Guide)item);
            }

            ForceFilterListing();
        }

        /// <summary>
        /// Lists filtered folders first in project listing mode, then guides; at the root in
        /// project listing mode no guides are shown. Common-file checks use the server folder
        /// dictionary with the guide's own FolderId. Removal loops run backwards so RemoveAt skips
        /// nothing.
        /// </summary>
        protected override void FilterListing()
        {
            if (_cacheManager == null)
            {
                _cacheManager = XR.General.Managers.Get<XR.External.FileCacheManager>();
            }

            var resultingListings = new List<XR.External.ModelListingSelectable>();
            var visibleProjects = GetFilteredProjects();
            var visibleGuides = new List<Guide>();

            if (!_filterOptions.ProjectsListing || _currentFolder != null)
            {
                if (_currentViewingGuideFiles != null)
                {
                    visibleGuides.AddRange(_currentViewingGuideFiles);
                }
            }

            // Common-only keeps a guide only when its folder is known and common.
            if (_filterOptions.ShowOnlyCommonFiles)
            {
                for (var i = visibleGuides.Count - 1; i >= 0; i--)
                {
                    External.ProjectFolder currentFolder;
                    if (!_projectFolderDictionary.TryGetValue(visibleGuides[i].FolderId, out currentFolder) ||
                        !currentFolder.IsCommonFolder)
                    {
                        visibleGuides.RemoveAt(i);
                    }
                }
            }
            else if (!_filterOptions.ShowCommonFiles)
            {
                // With common files hidden, an open common folder shows no guides, while at the
                // root guides in common folders are dropped.
                if (_currentFolder != null)
                {
                    if (_currentFolder.IsCommonFolder)
                    {
                        visibleGuides.Clear();
                    }
                }
                else
                {
                    for (var i = visibleGuides.Count - 1; i >= 0; i--)
                    {
                        External.ProjectFolder guideFolder;
                        // Uses the server dictionary; an unknown folder counts as not common.
                        if (_projectFolderDictionary.TryGetValue(visibleGuides[i].FolderId, out guideFolder) &&
                            guideFolder.IsCommonFolder)
                        {
                            visibleGuides.RemoveAt(i);
                        }
                    }
                }
            }

            // Add in the visible projects to the listing if applicable
            if (_filterOptions.ProjectsListing &&
                visibleProjects.Count > 0)
            {
                resultingListings.AddRange(visibleProjects);
            }

            // Custom inclusion logic for string filter if we have one defined
            if (!string.IsNullOrEmpty(_filterOptions.FilterString) &&
                _filterOptions.FilterStringEnabled)
            {
                // Culture-aware, case-insensitive substring match on the name, applied to guides
                // only.
                for (var i = visibleGuides.Count - 1; i >= 0; i--)
                {
                    if (visibleGuides[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.CurrentCultureIgnoreCase) < 0)
                    {
                        visibleGuides.RemoveAt(i);
                    }
                }
            }

            // Add in the visible guides to the listing
            resultingListings.AddRange(visibleGuides);

            SetCurrentListing(resultingListings.ToArray());
        }

        /// <summary>
        /// At the root the viewed array is the stored guide array itself, so the in-place sort
        /// reorders it.
        /// </summary>
        protected override void SortListing()
        {
            SortProjects();

            if (_currentViewingGuideFiles != null &&
                _currentViewingGuideFiles.Length > 0)
            {
                Array.Sort(_currentViewingGuideFiles, new GuideSorter(_filterOptions.SortType));
            }
        }

        /// <summary>
        /// Replaces the cached guides with the handler's full list and marks them dirty for the
        /// next cached-mode listing.
        /// </summary>
        void OnCachedGuidesListingChanged()
        {
            var guideSelectables = _serverCacheHandler.GetCachedGuides();
            SetCachedGuideFiles(guideSelectables);
        }
        #endregion
    }
    #endregion
}
