/*
 * Builds a listing of project folders and panoramic files from either the server list or the list
 * read from the server cache handler, picking the side by the CachedOnly filter option. Setters
 * store an array and set a dirty flag, and GetCurrentListing then runs PrepareData, SortListing
 * and FilterListing for the targeted side. PrepareData places each panoramic file in a folder by
 * FolderId. OpenProject chooses the folders and files on view and refilters them. No lookup by Id
 * is kept.
 */
using System;
using System.Collections.Generic;
using XR.External;
using XR.General;
using XR.ManageCache;

namespace XR.ModelSelect
{
	public class PanoramicListingManager : SelectableListingManager
	{
		/// <summary>
		/// At the root view _currentViewingPanoramicFiles refers to this same array, so sorting
		/// reorders it.
		/// </summary>
		private PanoramicFile[] _panoramicFiles;
		private PanoramicFile[] _cachedPanoramicFiles;
		/// <summary>
		/// The root array itself, or a cast copy of an open folder's selectables.
		/// </summary>
		private PanoramicFile[] _currentViewingPanoramicFiles;
		/// <summary>
		/// Paired with _projectDataSet to decide when the initial refresh is no longer required.
		/// </summary>
		private bool _panoramicDataSet = false;
		private bool _cachedPanoramicDataSet = false;

		/// <summary>
		/// Detaches from the previous handler first so its changes stop arriving. It then reads the
		/// new handler's cached list right away and subscribes for later changes.
		/// </summary>
		public override void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
		{
			if (_serverCacheHandler != null)
			{
				_serverCacheHandler.CachedPanoramicListingChanged -= OnCachedPanoramicsListingChanged;
			}

			base.SetServerCacheHandler(serverCacheHandler);

			if (_serverCacheHandler != null)
			{
				OnCachedPanoramicsListingChanged();
				_serverCacheHandler.CachedPanoramicListingChanged += OnCachedPanoramicsListingChanged;
			}
		}

		/// <summary>
		/// Only stores the array and flags it; folders are built later by PrepareData from
		/// GetCurrentListing. A null array still counts as set.
		/// </summary>
		public void SetPanoramicFiles(PanoramicFile[] panoramicFiles)
		{
			_panoramicFiles = panoramicFiles;

			_dataChanged = true;
			_panoramicDataSet = true;
		}

		public void SetCachedPanoramicFiles(PanoramicFile[] cachedPanoramicFiles)
		{
			_cachedPanoramicFiles = cachedPanoramicFiles;
			_cachedDataChanged = true;
			_cachedPanoramicDataSet = true;
		}

		/// <summary>
		/// Clears server-side state; this override leaves _cachedPanoramicFiles alone.
		/// </summary>
		public override void ClearData()
		{
			base.ClearData();
			_projectFolderDictionary.Clear();

			_rootFolders = null;
			_commonFolder = null;
			_panoramicFiles = null;
			_currentViewingPanoramicFiles = null;
			_panoramicDataSet = false;
		}

		/// <summary>
		/// Initial refresh stops being required once project data and panoramic files are both set.
		/// A newly applied filter takes effect at once unless a rebuild is pending, in which case
		/// GetCurrentListing filters after rebuilding.
		/// </summary>
		public override bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
		{
			if (InitialRefreshRequired && _projectDataSet && _panoramicDataSet)
			{
				_initialRefreshRequired = false;
			}

			bool newFilterApplied = base.SetFilteringState(selectableListingFilterOptions);

			if (newFilterApplied && !_dataChanged)
			{
				ForceFilterListing();
			}

			return newFilterApplied;
		}

		public override void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
		{
			// Goes back to the root when project listing is turned off, or when common files
			// become hidden while a common folder is open.
			if ((_filterOptions.ProjectsListing != selectableListingFilterOptions.ProjectsListing && !selectableListingFilterOptions.ProjectsListing) ||
				(_filterOptions.ShowCommonFiles != selectableListingFilterOptions.ShowCommonFiles && !selectableListingFilterOptions.ShowCommonFiles &&
				 selectableListingFilterOptions.ProjectsListing && _currentFolder != null && _currentFolder.IsCommonFolder))
			{
				OpenProject(null);
			}

			// Read before the base call takes the new options, so a changed sort type can still be
			// detected.
			bool updateSorting = false;
			if (_filterOptions.SortType != selectableListingFilterOptions.SortType)
			{
				updateSorting = true;
			}

			base.ChangeFilterState(selectableListingFilterOptions);

			if (updateSorting)
			{
				SortListing();
			}

			if (refreshFilter)
			{
				FilterListing();
			}
		}

		/// <summary>
		/// Rebuilds only the side chosen by CachedOnly and clears only that side's flag, so a dirty
		/// server list stays flagged while the cached one is viewed. If nothing is dirty but the
		/// side differs from what is showing, the current project is reopened on the other side's
		/// data.
		/// </summary>
		public override ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
		{
			bool targetingCachedSelectables = _filterOptions.CachedOnly;
			bool updateCurrentListing = (targetingCachedSelectables && _cachedDataChanged) || (!targetingCachedSelectables && _dataChanged);
			if (updateCurrentListing)
			{
				PrepareData(usePagedFolderSanitization);
				SortListing();
				FilterListing();

				if(targetingCachedSelectables)
				{
					_cachedDataChanged = false;
				}
				else
				{
					_dataChanged = false;
				}
			}
			else if ((targetingCachedSelectables && !_currentlyShowingCachedSelectables) || (!targetingCachedSelectables && _currentlyShowingCachedSelectables))
			{
				_currentFolder = GetCurrentProjectInCurrentListing();
				OpenProject(_currentFolder);
			}

			SetCurrentlyShowingCachedSelectables(targetingCachedSelectables);
			return base.GetCurrentListing(usePagedFolderSanitization);
		}

		public override bool PageBackAvailable()
		{
			return _currentFolder != null;
		}

		/// <summary>
		/// Needs an open folder (see PageBackAvailable). A folder with no parent leads back to the
		/// root.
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

		public override void OpenProjectFolder(ProjectFolder projectFolder)
		{
			OpenProject(projectFolder);
		}

		/// <summary>
		/// Refills the targeted tree, sanitizes it for panoramic entries, refreshes folder counts
		/// and reopens the current project.
		/// </summary>
		protected override void PrepareData(bool usePagedLogicForFolders)
		{
			if (_filterOptions.CachedOnly)
			{
				ResetCachedProjectsListing();
				AssignPanoramicFiles(ref _cachedPanoramicFiles, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);
			}
			else
			{
				ResetProjectsListing();
				AssignPanoramicFiles(ref _panoramicFiles, ref _projectFolderDictionary, ref _rootFolders);
			}
			SanitizeProjectFolders(EModelListingSelectableType.Panoramic, usePagedLogicForFolders);
			RefreshProjectFoldersCounts();
			_currentFolder = GetCurrentProjectInCurrentListing();
			OpenProject(_currentFolder);
		}

		/// <summary>
		/// Missing folders are built from the file's FolderId and Folder text and placed before the
		/// existing roots; roots [A] with files in B, A give [B, A]. Each file is added to its
		/// folder. A null array changes nothing.
		/// </summary>
		private void AssignPanoramicFiles(ref PanoramicFile[] panoramicFiles, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] targetRootFolders)
		{
			if (panoramicFiles != null)
			{
				List<ProjectFolder> generatedProjectFolders = new List<ProjectFolder>();

				for (int i = 0; i < panoramicFiles.Length; i++)
				{
					Guid modelFolderId = panoramicFiles[i].FolderId;
					if (!targetDictionary.ContainsKey(modelFolderId))
					{
						string modelFolderName = panoramicFiles[i].Folder;
						ProjectFolder newProjectFolder = new ProjectFolder
						{
							Name = modelFolderName,
							Id = modelFolderId,
							Type = modelFolderName,
							Description = modelFolderName
						};
						targetDictionary.Add(modelFolderId, newProjectFolder);
						generatedProjectFolders.Add(newProjectFolder);
					}
					targetDictionary[modelFolderId].AddProjectSelectable(panoramicFiles[i]);
				}

				if (generatedProjectFolders.Count > 0)
				{
					generatedProjectFolders.AddRange(targetRootFolders);
					targetRootFolders = generatedProjectFolders.ToArray();
				}
			}
		}

		/// <summary>
		/// Null opens the root of the side chosen by CachedOnly. Otherwise the folder's subfolders
		/// are shown with its selectables, each cast to PanoramicFile. The listing is then
		/// refiltered.
		/// </summary>
		protected override void OpenProject(ProjectFolder projectFolder)
		{
			if (projectFolder == null)
			{
				bool showingCachedSelectables = _filterOptions.CachedOnly;
				_currentFolder = null;
				_currentViewingProjectFolders = showingCachedSelectables ? _cachedRootFolders : _rootFolders;
				_currentViewingPanoramicFiles = showingCachedSelectables ? _cachedPanoramicFiles : _panoramicFiles;
			}
			else
			{
				_currentFolder = projectFolder;
				_currentViewingProjectFolders = projectFolder.GetSubFolders();
				ModelListingSelectable[] projectSelectables = projectFolder.GetProjectSelectables();
				_currentViewingPanoramicFiles = Array.ConvertAll(projectSelectables, (item) => (PanoramicFile)item);
			}
			ForceFilterListing();
		}

		protected override void FilterListing()
		{
			if (_cacheManager == null)
			{
				_cacheManager = Managers.Get<FileCacheManager>();
			}

			List<ModelListingSelectable> filteredList = new List<ModelListingSelectable>();

			List<ProjectFolder> filteredProjects = GetFilteredProjects();
			List<PanoramicFile> filteredPanoramicFiles = new List<PanoramicFile>();

			// At the root of a project listing only folders are listed.
			if (!_filterOptions.ProjectsListing || _currentFolder != null)
			{
				if (_currentViewingPanoramicFiles != null)
				{
					filteredPanoramicFiles.AddRange(_currentViewingPanoramicFiles);
				}
			}

			// Drops files in non-common folders and files whose folder is absent from
			// _projectFolderDictionary. The loop runs backwards so RemoveAt skips nothing.
			if (_filterOptions.ShowOnlyCommonFiles)
			{
				for (int i = filteredPanoramicFiles.Count - 1; i >= 0; i--)
				{
					if (!_projectFolderDictionary.TryGetValue(filteredPanoramicFiles[i].FolderId, out ProjectFolder projectFolder) || !projectFolder.IsCommonFolder)
					{
						filteredPanoramicFiles.RemoveAt(i);
					}
				}
			}
			else if (!_filterOptions.ShowCommonFiles)
			{
				if (_currentFolder != null)
				{
					if (_currentFolder.IsCommonFolder)
					{
						filteredPanoramicFiles.Clear();
					}
				}
				else
				{
					//Remove common folder files if currently showing a project folder list that contains such a folder
					for (int i = filteredPanoramicFiles.Count - 1; i >= 0; i--)
					{
						// Uses the targeted folder dictionary; files whose FolderId is missing from it
						// are kept.
						if ((_filterOptions.CachedOnly ? _cachedProjectFolderDictionary : _projectFolderDictionary).TryGetValue(filteredPanoramicFiles[i].FolderId, out ProjectFolder fileFolder) && fileFolder.IsCommonFolder)
						{
							filteredPanoramicFiles.RemoveAt(i);
						}
					}
				}
			}

			// Folders come before files in the final listing.
			if (_filterOptions.ProjectsListing && filteredProjects.Count > 0)
			{
				filteredList.AddRange(filteredProjects);
			}

			// Case-insensitive, current-culture substring match on file names only.
			if (!string.IsNullOrEmpty(_filterOptions.FilterString) && _filterOptions.FilterStringEnabled)
			{
				for (int i = filteredPanoramicFiles.Count - 1; i >= 0; i--)
				{
					if (filteredPanoramicFiles[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.CurrentCultureIgnoreCase) < 0)
					{
						filteredPanoramicFiles.RemoveAt(i);
					}
				}
			}

			filteredList.AddRange(filteredPanoramicFiles);

			//Assign results to current listing.
			SetCurrentListing(filteredList.ToArray());
		}

		/// <summary>
		/// Sorting is in place, so at the root it reorders the stored panoramic array.
		/// </summary>
		protected override void SortListing()
		{
			SortProjects();

			if (_currentViewingPanoramicFiles != null && _currentViewingPanoramicFiles.Length > 0)
			{
				Array.Sort(_currentViewingPanoramicFiles, new PanoramicFileSorter(_filterOptions.SortType));
			}
		}

		/// <summary>
		/// Copies in the handler's whole cached list and marks the cached side dirty for the next
		/// listing request.
		/// </summary>
		private void OnCachedPanoramicsListingChanged()
		{
			PanoramicFile[] cachedPanoramics = _serverCacheHandler.GetCachedPanoramicFiles();
			SetCachedPanoramicFiles(cachedPanoramics);
		}
	}
}
