/*
 * Builds the browsable experience listing from two sources. One is the server CAD files, whose
 * embedded experiences are extracted and tagged with their model and folder. The other is a cached
 * experience list pushed by the server cache handler. Setters only store data and raise dirty
 * flags; GetCurrentListing later rebuilds the folder tree through PrepareData, then sorts and
 * filters, and clears only the flag for the source being shown. OpenProject decides which folders
 * and experiences are in view, and FilterListing turns that view into folders followed by
 * experiences. UpdateIndividualCADFile patches one model in place without a full rebuild when the
 * listing is otherwise current.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XR.ModelSelect
{
    #region Public Classes
    /// <summary>
    /// Keeps server and cached views in parallel fields; _filterOptions.CachedOnly picks which set
    /// each rebuild, open and filter step reads.
    /// </summary>
    public class ExperienceListingManager : SelectableListingManager
    {
        #region Private Member Data
        /// <summary>
        /// Server models as last set. Experiences are derived from these, so replacing this array
        /// needs a regeneration through GetAllExperiences or PrepareData.
        /// </summary>
        XR.External.CADFile[] _modelFiles;
        /// <summary>
        /// Experiences extracted from _modelFiles; null when no models are set.
        /// </summary>
        XR.External.Experience[] _experienceFiles;
        /// <summary>
        /// Experiences pushed by the server cache handler, read only when CachedOnly is on.
        /// </summary>
        XR.External.Experience[] _cachedExperienceFiles;
        /// <summary>
        /// Experiences in view: at the root this is the same array as _experienceFiles or
        /// _cachedExperienceFiles, inside a folder a fresh array built from that folder's
        /// selectables.
        /// </summary>
        XR.External.Experience[] _currentViewingExperienceFiles;
        /// <summary>
        /// Set once model data arrives; together with project data it releases the initial refresh
        /// in SetFilteringState.
        /// </summary>
        bool _modelDataSet;
        bool _cachedExperienceDataSet;
        /// <summary>
        /// Per folder id, the distinct CAD files whose experiences sit in that folder. PrepareData
        /// refills it, and UpdateIndividualCADFile uses it to rebuild one folder's experiences.
        /// </summary>
        Dictionary<Guid, List<XR.External.CADFile>> _projectFolderCADFiles = new Dictionary<Guid, List<XR.External.CADFile>>();
        #endregion

        #region Public Functions
        /// <summary>
        /// Moves the cache-changed subscription from the old handler to the new one. The old
        /// handler is unsubscribed before the base call because _serverCacheHandler is read again
        /// afterwards. The current cached list is pulled once before subscribing, so cached
        /// experiences are set even if no change event fires.
        /// </summary>
        public override void SetServerCacheHandler(XR.ManageCache.ServerCacheHandler serverCacheHandler)
        {
            if (_serverCacheHandler != null)
            {
                _serverCacheHandler.CachedExperienceListingChanged -= OnCachedExperienceListingChanged;
            }

            base.SetServerCacheHandler(serverCacheHandler);
            if (_serverCacheHandler != null)
            {
                OnCachedExperienceListingChanged();
                _serverCacheHandler.CachedExperienceListingChanged += OnCachedExperienceListingChanged;
            }
        }

        /// <summary>
        /// Clears the folder-to-model map along with the projects, since its folder ids belong to
        /// the previous project set; PrepareData refills it.
        /// </summary>
        public override void SetProjects(XR.External.ProjectFolder[] projectFolders)
        {
            _projectFolderCADFiles.Clear();
            base.SetProjects(projectFolders);
        }

        /// <summary>
        /// Stores the models (null clears them) and marks server data dirty, so the next
        /// server-mode GetCurrentListing rebuilds everything. This counts as model data having
        /// arrived even when the array is null.
        /// </summary>
        public void SetModelFiles(XR.External.CADFile[] modelFiles)
        {
            if (modelFiles != null)
            {
                _modelFiles = modelFiles;
            }
            else
            {
                _modelFiles = null;
            }

            _dataChanged = true;
            _modelDataSet = true;
        }

        /// <summary>
        /// Works like SetModelFiles for the cached source: only the cached dirty flag is raised, so
        /// a server-mode listing is not rebuilt.
        /// </summary>
        public void SetCachedExperienceFiles(XR.External.Experience[] cachedExperienceFiles)
        {
            _cachedExperienceFiles = cachedExperienceFiles;
            _cachedDataChanged = true;
            _cachedExperienceDataSet = true;
        }

        /// <summary>
        /// Replaces one model. The outer match uses Equals, while the folder's model list is
        /// matched by Id. Folder contents are patched only when no full rebuild is pending; with
        /// DataChanged set, the next GetCurrentListing rebuilds them anyway. Whether or not a match
        /// is found, experiences are regenerated from all models and a folder, or the root, is
        /// reopened.
        /// </summary>
        public void UpdateIndividualCADFile(XR.External.CADFile updatedModel)
        {
            if (_modelFiles != null)
            {
                // Folder to reopen at the end. It stays null, which reopens the root, when no
                // folder is open, no match is found or a rebuild is pending.
                XR.External.ProjectFolder projectFolder = null;

                for (int i = 0; i < _modelFiles.Length; i++)
                {
                    if (_modelFiles[i].Equals(updatedModel))
                    {
                        if (!DataChanged)
                        {
                            // The guard checks the folder dictionary but then reads the model map,
                            // so both are expected to hold this folder id after a PrepareData.
                            if (_projectFolderDictionary.ContainsKey(_modelFiles[i].FolderId))
                            {
                                var modelsInFolder = _projectFolderCADFiles[_modelFiles[i].FolderId];
                                for (int j = 0; j < modelsInFolder.Count; j++)
                                {
                                    if (modelsInFolder[j].Id == updatedModel.Id)
                                    {
                                        modelsInFolder[j] = updatedModel;
                                        break;
                                    }
                                }
                                _projectFolderCADFiles[_modelFiles[i].FolderId] = modelsInFolder;

                                // Regenerates this folder's experiences from its models, so the
                                // updated model's experiences replace the old ones.
                                var experiencesInFolder = ReadExperiencesFromModelFiles(modelsInFolder.ToArray());
                                _projectFolderDictionary[_modelFiles[i].FolderId].SetProjectSelectables(experiencesInFolder);

                                // Counts are refreshed from the top of the tree because a change
                                // in a nested folder also changes the counts of each ancestor.
                                GetRootProject(_projectFolderDictionary[_modelFiles[i].FolderId]).RefreshChildCounts();
                                _projectFolderDictionary[_modelFiles[i].FolderId].UpdateProjectSelectable(_modelFiles[i], updatedModel);

                                // Keeps the user where they are: the updated model's folder if
                                // that one is open, otherwise the open folder looked up by its id.
                                if (_currentFolder != null)
                                {
                                    if (_modelFiles[i].FolderId == _currentFolder.Id)
                                    {
                                        projectFolder = _projectFolderDictionary[_modelFiles[i].FolderId];
                                    }
                                    else
                                    {
                                        projectFolder = _projectFolderDictionary[_currentFolder.Id];
                                    }
                                }
                            }
                        }
                        // The array entry is replaced only after the folder patch, because the
                        // patch above still reads the old model's FolderId and passes the old
                        // model to UpdateProjectSelectable.
                        _modelFiles[i] = updatedModel;
                        Debug.LogWarning("Found matching CADFile to overwrite with new information");
                        break;
                    }
                }

                // Rebuilds _experienceFiles from all models so the root view also reflects the
                // change; OpenProject then refilters the listing.
                GetAllExperiences();
                OpenProject(projectFolder);
            }
        }

        /// <summary>
        /// The flag is reset after SetModelFiles because that call sets it to true; the data stays
        /// marked dirty, so the next listing is rebuilt as empty.
        /// </summary>
        public void ClearModelFiles()
        {
            SetModelFiles(null);
            _modelDataSet = false;
        }

        /// <summary>
        /// Clears server-side state only; cached experiences are kept, so a cached listing survives
        /// a clear.
        /// </summary>
        public override void ClearData()
        {
            base.ClearData();
            _projectFolderDictionary.Clear();
            _projectFolderCADFiles.Clear();
            _modelFiles = null;
            _experienceFiles = null;
            _currentViewingExperienceFiles = null;
            _modelDataSet = false;
        }

        /// <summary>
        /// The initial refresh is released only once both projects and models have been set. When
        /// the filter changed and no rebuild is pending, the listing is refiltered at once;
        /// otherwise the next GetCurrentListing rebuilds and filters together.
        /// </summary>
        public override bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
        {
            if (InitialRefreshRequired &&
                _projectDataSet &&
                _modelDataSet)
            {
                _initialRefreshRequired = false;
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
        /// Old and new options are compared before the base call replaces _filterOptions.
        /// </summary>
        public override void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
        {
            // Returns to the root when project listing is switched off, or when common files are
            // hidden while a common folder is open in project listing, so a hidden common folder
            // is not left open.
            if (((_filterOptions.ProjectsListing != selectableListingFilterOptions.ProjectsListing) && !selectableListingFilterOptions.ProjectsListing) ||
                ((_filterOptions.ShowCommonFiles != selectableListingFilterOptions.ShowCommonFiles) && !selectableListingFilterOptions.ShowCommonFiles && selectableListingFilterOptions.ProjectsListing && _currentFolder != null && _currentFolder.IsCommonFolder))
            {
                OpenProject(null);
            }

            // Sorting runs after the base call so SortListing reads the new SortType.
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
        /// Rebuilds only when the dirty flag of the source now shown is set, and clears just that
        /// flag. For example, with CachedOnly on and only _dataChanged set, no rebuild happens and
        /// the server flag stays set for later. A switch between sources with no pending rebuild
        /// only reopens the matching project in the other tree.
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

        /// <summary>
        /// Page back is possible only inside a folder; PageBack relies on this and reads
        /// _currentFolder without a null check.
        /// </summary>
        public override bool PageBackAvailable()
        {
            return (_currentFolder != null);
        }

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
        /// Rebuilds the folder tree for the active source; in server mode experiences are first
        /// regenerated from the models. Both paths refill _projectFolderCADFiles, so after a cached
        /// rebuild it holds the cached experiences' models. After sanitizing and recounting, the
        /// open folder is found again in the new tree and reopened, which also refilters.
        /// </summary>
        protected override void PrepareData(bool usePagedLogicForFolders)
        {
            // Clear the var so the selectables can be linked to their appropriate project
            _projectFolderCADFiles.Clear();

            if (_filterOptions.CachedOnly)
            {
                ResetCachedProjectsListing();

                AssignExperienceFiles(ref _cachedExperienceFiles, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);
            }
            else
            {
                GetAllExperiences();

                ResetProjectsListing();
                AssignExperienceFiles(ref _experienceFiles, ref _projectFolderDictionary, ref _rootFolders);
            }

            SanitizeProjectFolders(XR.External.EModelListingSelectableType.Experience, usePagedLogicForFolders);
            RefreshProjectFoldersCounts();

            _currentFolder = GetCurrentProjectInCurrentListing();
            OpenProject(_currentFolder);
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Builds folders straight from the models. Each new FolderId gets a folder named after the
        /// model's Folder, models are grouped per folder in _projectFolderCADFiles, and each
        /// group's experiences are added to its folder and gathered into _experienceFiles. New
        /// folders go in front of the existing roots.
        /// </summary>
        void AssignProjectFilesSelectables()
        {
            // Populate each project folder with their appropriate experiences
            var experiences = new List<XR.External.Experience>();
            var rootFolderToAdds = new List<XR.External.ProjectFolder>();
            if (_modelFiles != null)
            {
                for (int i = 0; i < _modelFiles.Length; i++)
                {
                    // Check how to sort the content
                    var folderId = _modelFiles[i].FolderId;

                    // If we found a filter we havent come across before create it in the directory
                    if (!_projectFolderDictionary.ContainsKey(folderId))
                    {
                        var folderName = _modelFiles[i].Folder;
                        var projectFolder = new External.ProjectFolder
                        {
                            Name = folderName,
                            Id = folderId,
                            Type = folderName,
                            Description = folderName
                        };
                        _projectFolderDictionary.Add(folderId, projectFolder);
                        rootFolderToAdds.Add(projectFolder);
                    }

                    if (!_projectFolderCADFiles.ContainsKey(folderId))
                    {
                        _projectFolderCADFiles.Add(folderId, new List<XR.External.CADFile>());
                    }

                    _projectFolderCADFiles[folderId].Add(_modelFiles[i]);
                }

                // Insert each experience into the appropriate folder
                foreach (var folderCADFiles in _projectFolderCADFiles)
                {
                    var experiencesInFolder = ReadExperiencesFromModelFiles(folderCADFiles.Value.ToArray());
                    if (experiencesInFolder != null)
                    {
                        experiences.AddRange(experiencesInFolder);
                        _projectFolderDictionary[folderCADFiles.Key].AddProjectSelectables(experiencesInFolder);
                    }
                }
            }

            _experienceFiles = experiences.ToArray();

            if (rootFolderToAdds.Count > 0)
            {
                // Put the new folders in front of the original folders
                rootFolderToAdds.AddRange(_rootFolders);
                _rootFolders = rootFolderToAdds.ToArray();
            }
        }

        /// <summary>
        /// Places each experience into a folder of the given dictionary, creating folders as
        /// needed. The folder id is the experience's own, or its model's when that is Guid.Empty,
        /// so every experience needs AssociatedCADFile set. New folders are named after the model's
        /// Folder and prepended in first-seen order: roots [A] plus new X then Y give [X, Y, A].
        /// targetRootFolders is passed by ref because it is reassigned.
        /// </summary>
        void AssignExperienceFiles(ref External.Experience[] experienceFiles, ref Dictionary<Guid, External.ProjectFolder> targetDictionary, ref External.ProjectFolder[] targetRootFolders)
        {
            // Populate each project folder with their appropriate experiences
            if (experienceFiles != null)
            {
                var rootFolderToAdds = new List<XR.External.ProjectFolder>();
                for (int i = 0; i < experienceFiles.Length; i++)
                {
                    // Check how to sort the content
                    var folderId = experienceFiles[i].FolderId;
                    if (folderId == Guid.Empty)
                    {
                        folderId = experienceFiles[i].AssociatedCADFile.FolderId;
                    }

                    // If we found a filter we havent come across before create it in the directory
                    if (!targetDictionary.ContainsKey(folderId))
                    {
                        var folderName = experienceFiles[i].AssociatedCADFile.Folder;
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

                    if (!_projectFolderCADFiles.ContainsKey(folderId))
                    {
                        _projectFolderCADFiles.Add(folderId, new List<XR.External.CADFile>());
                    }
                    // The model is added once per folder, even when it carries several experiences.
                    var associatedCADFile = experienceFiles[i].AssociatedCADFile;
                    if (!_projectFolderCADFiles[folderId].Exists(model => model.Id == associatedCADFile.Id))
                    {
                        _projectFolderCADFiles[folderId].Add(associatedCADFile);
                    }
                    targetDictionary[folderId].AddProjectSelectable(experienceFiles[i]);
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
        /// Sets the view. Null shows the active source's root folders and all its experiences; a
        /// folder shows its subfolders and its own selectables, which must all be Experience for
        /// the cast. Every call ends with a forced refilter.
        /// </summary>
        protected override void OpenProject(XR.External.ProjectFolder projectFolder)
        {
            if (projectFolder == null)
            {
                var usingCachedSelectables = _filterOptions.CachedOnly;
                _currentFolder = null;
                _currentViewingProjectFolders = usingCachedSelectables ? _cachedRootFolders : _rootFolders;
                _currentViewingExperienceFiles = usingCachedSelectables ? _cachedExperienceFiles : _experienceFiles;
            }
            else
            {
                _currentFolder = projectFolder;
                _currentViewingProjectFolders = projectFolder.GetSubFolders();
                var experienceListingSelectables = projectFolder.GetProjectSelectables();
                _currentViewingExperienceFiles = Array.ConvertAll(experienceListingSelectables, item => (XR.External.Experience)item);
            }

            ForceFilterListing();
        }

        /// <summary>
        /// Builds the final listing: filtered folders first (only in project listing mode), then
        /// experiences that pass the common-file and name filters. At the root in project listing
        /// mode only folders are listed. Loops that remove items run backwards so RemoveAt does not
        /// skip the next item.
        /// </summary>
        protected override void FilterListing()
        {
            if (_cacheManager == null)
            {
                _cacheManager = XR.General.Managers.Get<XR.External.FileCacheManager>();
            }

            var resultingListings = new List<XR.External.ModelListingSelectable>();
            var visibleProjects = GetFilteredProjects();
            var visibleExperiences = new List<XR.External.Experience>();

            if (!_filterOptions.ProjectsListing || _currentFolder != null)
            {
                if (_currentViewingExperienceFiles != null)
                {
                    visibleExperiences.AddRange(_currentViewingExperienceFiles);
                }
            }

            // Common-only keeps an experience only when its model's folder is known in the server
            // dictionary and is common; an unknown folder is dropped.
            if (_filterOptions.ShowOnlyCommonFiles)
            {
                for (var i = visibleExperiences.Count - 1; i >= 0; i--)
                {
                    External.ProjectFolder currentFolder;
                    if (!_projectFolderDictionary.TryGetValue(visibleExperiences[i].AssociatedCADFile.FolderId, out currentFolder) ||
                        !currentFolder.IsCommonFolder)
                    {
                        visibleExperiences.RemoveAt(i);
                    }
                }
            }
            else if (!_filterOptions.ShowCommonFiles)
            {
                // With common files hidden, an open common folder shows no experiences at all,
                // while at the root each experience in a common folder is removed.
                if (_currentFolder != null)
                {
                    if (_currentFolder.IsCommonFolder)
                    {
                        visibleExperiences.Clear();
                    }
                }
                else
                {
                    for (var i = visibleExperiences.Count - 1; i >= 0; i--)
                    {
                        External.ProjectFolder experienceFolder;
                        // Uses the server dictionary; an unknown folder counts as not common.
                        if (_projectFolderDictionary.TryGetValue(visibleExperiences[i].AssociatedCADFile.FolderId, out experienceFolder) &&
                            experienceFolder.IsCommonFolder)
                        {
                            visibleExperiences.RemoveAt(i);
                        }
                    }
                }
            }

            // Add in the visible projects to the listing if applicable
            if (_filterOptions.ProjectsListing && visibleProjects.Count > 0)
            {
                resultingListings.AddRange(visibleProjects);
            }

            // Custom inclusion logic for string filter if we have one defined
            if (!string.IsNullOrEmpty(_filterOptions.FilterString) && _filterOptions.FilterStringEnabled)
            {
                // The name filter is a culture-aware, case-insensitive substring match on
                // experiences only, never folders: filter "pump" keeps "Main Pump". It needs both
                // a non-empty string and FilterStringEnabled.
                for (var i = visibleExperiences.Count - 1; i >= 0; i--)
                {
                    if (visibleExperiences[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.CurrentCultureIgnoreCase) < 0)
                    {
                        visibleExperiences.RemoveAt(i);
                    }
                }
            }

            // Add in the visible experiences to the listing
            resultingListings.AddRange(visibleExperiences);

            SetCurrentListing(resultingListings.ToArray());
        }

        /// <summary>
        /// Regenerates all server experiences from _modelFiles, or sets null when no models are
        /// set.
        /// </summary>
        private void GetAllExperiences()
        {
            if (_modelFiles != null)
            {
                _experienceFiles = ReadExperiencesFromModelFiles(_modelFiles);
            }
            else
            {
                _experienceFiles = null;
            }
        }

        /// <summary>
        /// Collects each model's user-selectable experiences and stamps each with its model and the
        /// model's FolderId. AssignExperienceFiles and FilterListing use these to place and
        /// classify the experiences. Models with no experiences are skipped, and the result is an
        /// empty array when none are found. modelFiles must not be null.
        /// </summary>
        private External.Experience[] ReadExperiencesFromModelFiles(External.CADFile[] modelFiles)
        {
            List<External.Experience> experiences = new List<External.Experience>();

            for (int i = 0; i < modelFiles.Length; i++)
            {
                if (modelFiles[i].Experiences != null)
                {
                    var experiencesFromModelFile = External.AdditionalFileHelper.GetUserSelectableExperiences(modelFiles[i].Experiences);
                    if (experiencesFromModelFile != null)
                    {
                        for (int j = 0; j < experiencesFromModelFile.Length; j++)
                        {
                            experiencesFromModelFile[j].AssociatedCADFile = modelFiles[i];
                            experiencesFromModelFile[j].FolderId = modelFiles[i].FolderId;
                        }
                    }
                    experiences.AddRange(experiencesFromModelFile);
                }
            }

            return experiences.ToArray();
        }

        /// <summary>
        /// Follows ParentFolder links to the topmost folder; a folder without a parent is its own
        /// root.
        /// </summary>
        XR.External.ProjectFolder GetRootProject(XR.External.ProjectFolder projectFolder)
        {
            var parentProject = projectFolder;

            while (parentProject.ParentFolder != null)
            {
                parentProject = parentProject.ParentFolder;
            }

            return parentProject;
        }

        /// <summary>
        /// Sorts folders through the base, then sorts the viewed experiences in place. At the root
        /// the viewed array is the stored source array, so that array is reordered too.
        /// </summary>
        protected override void SortListing()
        {
            SortProjects();

            if (_currentViewingExperienceFiles != null &&
                _currentViewingExperienceFiles.Length > 0)
            {
                Array.Sort(_currentViewingExperienceFiles, new ExperienceSorter(_filterOptions.SortType));
            }
        }

        /// <summary>
        /// Pulls the full cached experience list from the handler and marks cached data dirty;
        /// nothing is rebuilt until GetCurrentListing runs in cached mode.
        /// </summary>
        void OnCachedExperienceListingChanged()
        {
            var experienceSelectables = _serverCacheHandler.GetCachedExperiences();
            SetCachedExperienceFiles(experienceSelectables);
        }
        #endregion
    }
    #endregion
}
