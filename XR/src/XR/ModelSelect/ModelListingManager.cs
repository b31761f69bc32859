/*
 * Keeps two lists of CAD files, one set from the server and one read from the server cache
 * handler, and turns the one picked by the CachedOnly filter option into a listing of project
 * folders and files. Setters only store data and raise a dirty flag. GetCurrentListing later
 * rebuilds the targeted side by running PrepareData, SortListing and FilterListing in that order.
 * PrepareData groups files into folders by FolderId, and OpenProject picks the folders and files
 * on view, then refilters them. Id lookups cover the server files and references built from each
 * file's outputs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ManageCache;

namespace XR.ModelSelect
{
	public class ModelListingManager : SelectableListingManager
	{
		private CADFile[] _modelFiles;
		private CADFile[] _cachedModelFiles;
		/// <summary>
		/// Files on view. At the root this is the same array as _modelFiles or _cachedModelFiles,
		/// so sorting it reorders that array. Inside a folder it is a fresh array cast from the
		/// folder's selectables.
		/// </summary>
		private CADFile[] _currentViewingModelFiles;
		/// <summary>
		/// Set once SetModelFiles has run. Together with _projectDataSet it lets SetFilteringState
		/// clear the initial-refresh flag.
		/// </summary>
		private bool _modelDataSet = false;
		private bool _cachedModelDataSet = false;
		/// <summary>
		/// Maps each server file's Id to the file. Only SetModelFiles rebuilds it, so files known
		/// only from the cached list are not found here.
		/// </summary>
		private Dictionary<Guid, CADFile> _modelFileDictionary = new Dictionary<Guid, CADFile>();
		/// <summary>
		/// Maps each output Id to a reference CADFile built from its parent file. The first
		/// reference with a given Id is kept.
		/// </summary>
		private Dictionary<Guid, CADFile> _outputModelFileDictionary = new Dictionary<Guid, CADFile>();

		/// <summary>
		/// The old handler's event is detached before the base swaps handlers, so the old handler
		/// stops feeding this manager. The new handler's cached list is read at once, so the cached
		/// side is filled before any change event arrives.
		/// </summary>
		public override void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
		{
			if (_serverCacheHandler != null)
			{
				_serverCacheHandler.CachedModelListingChanged -= OnCachedModelsListingChanged;
			}

			base.SetServerCacheHandler(serverCacheHandler);

			if (_serverCacheHandler != null)
			{
				OnCachedModelsListingChanged();
				_serverCacheHandler.CachedModelListingChanged += OnCachedModelsListingChanged;
			}
		}

		/// <summary>
		/// Replaces the server files and rebuilds both lookup dictionaries; the folder tree waits
		/// for the next GetCurrentListing, driven by _dataChanged. Dictionary.Add throws if two
		/// files share an Id. A null argument still counts as data set.
		/// </summary>
		public void SetModelFiles(CADFile[] modelFiles)
		{
			_modelFileDictionary.Clear();
			_outputModelFileDictionary.Clear();

			if (modelFiles != null)
			{
				_modelFiles = modelFiles;

				for (int i = 0; i < _modelFiles.Length; i++)
				{
					_modelFileDictionary.Add(_modelFiles[i].Id, _modelFiles[i]);
					CreateOutputFileReferences(_modelFiles[i]);
				}
			}
			else
			{
				_modelFiles = null;
			}

			_dataChanged = true;
			_modelDataSet = true;
		}

		public void SetCachedModelFiles(CADFile[] cachedModelFiles)
		{
			_cachedModelFiles = cachedModelFiles;
			_cachedDataChanged = true;
			_cachedModelDataSet = true;
		}

		/// <summary>
		/// Replaces the first server file that Equals the update, in the array and the Id
		/// dictionary, and in its folder when no change is pending. The view is then reopened on
		/// the recorded folder; with nothing recorded (no match, pending change or no open folder)
		/// OpenProject(null) returns to the root view. Output references are not rebuilt here.
		/// </summary>
		public void UpdateIndividualCADFile(CADFile updatedModel)
		{
			if(_modelFiles == null) { return; }

			ProjectFolder currentFolderToReopenAfterChanges = null;
            for (int i = 0; i < _modelFiles.Length; i++)
			{
				if(_modelFiles[i].Equals(updatedModel))
				{
					// While DataChanged reports a pending change, the folder is left alone; the
					// next rebuild refills folders from _modelFiles, which is patched below.
					if(!DataChanged && _projectFolderDictionary.ContainsKey(_modelFiles[i].FolderId))
					{
						_projectFolderDictionary[_modelFiles[i].FolderId].UpdateProjectSelectable(_modelFiles[i], updatedModel);

						if(_currentFolder != null)
						{
							if (_modelFiles[i].FolderId == _currentFolder.Id)
							{
								currentFolderToReopenAfterChanges = _projectFolderDictionary[_modelFiles[i].FolderId];
							}
							else
							{
								currentFolderToReopenAfterChanges = _projectFolderDictionary[_currentFolder.Id];
							}
						}
					}

					_modelFiles[i] = updatedModel;

					if(_modelFileDictionary.ContainsKey(updatedModel.Id))
					{
						_modelFileDictionary[updatedModel.Id] = updatedModel;
					}
					Debug.LogWarning("Found matching CADFile to overwrite with new information");
					break;
				}
			}

			OpenProject(currentFolderToReopenAfterChanges);
		}

		/// <summary>
		/// Each output becomes a CADFile with the output's Id and Name and the parent's modified
		/// date, size and renderer recommendations, with the parent passed last. On a repeated
		/// output Id the first reference stays and the warning names both.
		/// </summary>
		private void CreateOutputFileReferences(CADFile file)
		{
			if(file.Outputs != null)
			{
				foreach(Output output in file.Outputs)
				{
					CADFile referenceFile = new CADFile(output.Id, output.Name, file.ModifiedDate, file.FileSize, file.RendererRecommendations, file);

					if (!_outputModelFileDictionary.ContainsKey(referenceFile.Id))
					{
						_outputModelFileDictionary.Add(referenceFile.Id, referenceFile);
					}
					else
					{
						Debug.LogWarningFormat("Duplicate output file ID found (ID={0}, A={1}, B={2}).", referenceFile.Id, _outputModelFileDictionary[referenceFile.Id].Name, referenceFile.Name);
					}
				}
			}
		}

		/// <summary>
		/// Server files are checked before output references, so a file Id wins if an output shares
		/// it. Returns null when neither map has the Id.
		/// </summary>
		public CADFile GetModelByID(Guid ID)
		{
			if(_modelFileDictionary.ContainsKey(ID))
			{
				return _modelFileDictionary[ID];
			}
			else if(_outputModelFileDictionary.ContainsKey(ID))
			{
				return _outputModelFileDictionary[ID];
			}

			return null;
		}

		/// <summary>
		/// SetModelFiles(null) marks data as set, so the flag is reset afterwards. _dataChanged
		/// stays true, so the next listing request rebuilds without files.
		/// </summary>
		public void ClearModelFiles()
		{
			SetModelFiles(null);
			_modelDataSet = false;
		}

		/// <summary>
		/// Clears server-side fields; this override does not touch _cachedModelFiles.
		/// </summary>
		public override void ClearData()
		{
			base.ClearData();
			_projectFolderDictionary.Clear();

			_modelFiles = null;
			_rootFolders = null;
			_commonFolder = null;
			_currentViewingModelFiles = null;
			_modelDataSet = false;
		}

		/// <summary>
		/// The initial-refresh flag is cleared only once project data and model files have both
		/// been set. A newly applied filter is used at once unless a rebuild is pending, in which
		/// case GetCurrentListing filters after rebuilding.
		/// </summary>
		public override bool SetFilteringState(SelectableListingFilterOptions selectableListingFilterOptions)
		{
			if (InitialRefreshRequired && _projectDataSet && _modelDataSet)
			{
				_initialRefreshRequired = false;
			}

			bool newFilterApplied = base.SetFilteringState(selectableListingFilterOptions);

			if(newFilterApplied && !_dataChanged)
			{
				ForceFilterListing();
			}

			return newFilterApplied;
		}

		public override void ChangeFilterState(SelectableListingFilterOptions selectableListingFilterOptions, bool refreshFilter = true)
		{
			// Returns to the root when project listing is switched off. It also returns there when
			// common files become hidden while a common folder is open in project listing, since
			// FilterListing would then show none of that folder's files.
			if ((_filterOptions.ProjectsListing != selectableListingFilterOptions.ProjectsListing && !selectableListingFilterOptions.ProjectsListing) ||
				(_filterOptions.ShowCommonFiles != selectableListingFilterOptions.ShowCommonFiles && !selectableListingFilterOptions.ShowCommonFiles &&
				 selectableListingFilterOptions.ProjectsListing && _currentFolder != null && _currentFolder.IsCommonFolder))
			{
				OpenProject(null);
			}

			bool updateSorting = false;
			// Must be read before base.ChangeFilterState takes in the new options.
			if(_filterOptions.SortType != selectableListingFilterOptions.SortType)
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
		/// Only the side picked by CachedOnly is rebuilt, and only its flag is cleared. Example:
		/// with CachedOnly true and both flags set, the cached tree is rebuilt and _dataChanged
		/// stays set for a later switch back. Switching sides with nothing dirty just reopens the
		/// current project on the other side's data.
		/// </summary>
		public override ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
		{
			bool targetingCachedSelectables = _filterOptions.CachedOnly;
			bool updateCurrentListing = (targetingCachedSelectables && _cachedDataChanged) || (!targetingCachedSelectables && _dataChanged);
			if(updateCurrentListing)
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
			else if((targetingCachedSelectables && !_currentlyShowingCachedSelectables) || (!targetingCachedSelectables && _currentlyShowingCachedSelectables))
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
		/// Requires an open folder, as PageBackAvailable reports. A folder with no parent leads
		/// back to the root view.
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
		/// After the targeted tree is refilled, folders are sanitized for CAD entries and counts
		/// refreshed. The current project is then reopened so the view matches the new tree.
		/// </summary>
		protected override void PrepareData(bool usePagedLogicForFolders)
		{
			if(_filterOptions.CachedOnly)
			{
				// Either folder tree is reset from the server's projects on every rebuild, so files
				// from an earlier list are neither kept nor added twice.
				ResetCachedProjectsListing();
				AssignCADFiles(ref _cachedModelFiles, ref _cachedProjectFolderDictionary, ref _cachedRootFolders);
			}
			else
			{
				ResetProjectsListing();
				AssignCADFiles(ref _modelFiles, ref _projectFolderDictionary, ref _rootFolders);
			}
			SanitizeProjectFolders(EModelListingSelectableType.CADFile, usePagedLogicForFolders);
			RefreshProjectFoldersCounts();
			_currentFolder = GetCurrentProjectInCurrentListing();
			OpenProject(_currentFolder);
		}

		/// <summary>
		/// Creates a folder for each FolderId not yet in the dictionary, taking its name, type and
		/// description from the file's Folder text, and adds every file to its folder. New folders
		/// go in front of the existing roots: roots [A] with files in X, A, X give [X, A]. A null
		/// array changes nothing.
		/// </summary>
		private void AssignCADFiles(ref CADFile[] modelFiles, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] targetRootFolders)
		{
			if (modelFiles != null)
			{
				List<ProjectFolder> generatedProjectFolders = new List<ProjectFolder>();
				
				for (int i = 0; i < modelFiles.Length; i++)
				{
					Guid modelFolderId = modelFiles[i].FolderId;
					if (!targetDictionary.ContainsKey(modelFolderId))
					{
						string modelFolderName = modelFiles[i].Folder;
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
					// Files are appended to the folders that PrepareData has just reset.
					targetDictionary[modelFolderId].AddProjectSelectable(modelFiles[i]);
				}

				if(generatedProjectFolders.Count > 0)
				{
					generatedProjectFolders.AddRange(targetRootFolders);
					targetRootFolders = generatedProjectFolders.ToArray();
				}
			}
		}

		/// <summary>
		/// A null folder means the root view of the side picked by CachedOnly. A folder's
		/// selectables are cast to CADFile, so the folder must hold only CAD files or the cast
		/// throws. The listing is then refiltered.
		/// </summary>
		protected override void OpenProject(ProjectFolder projectFolder)
		{
			if (projectFolder == null)
			{
				bool showingCachedSelectables = _filterOptions.CachedOnly;
				_currentFolder = null;
				_currentViewingProjectFolders = showingCachedSelectables ? _cachedRootFolders : _rootFolders;
				_currentViewingModelFiles = showingCachedSelectables ? _cachedModelFiles : _modelFiles;
			}
			else
			{
				_currentFolder = projectFolder;
				_currentViewingProjectFolders = projectFolder.GetSubFolders();
				ModelListingSelectable[] projectSelectables = projectFolder.GetProjectSelectables();
				_currentViewingModelFiles = Array.ConvertAll(projectSelectables, (item) => (CADFile)item);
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
			List<CADFile> filteredCADFiles = new List<CADFile>();

			// At the root of a project listing only folders are shown. Files appear once a folder
			// is open or when project listing is off.
			if (!_filterOptions.ProjectsListing || _currentFolder != null)
			{
				if (_currentViewingModelFiles != null)
				{
					filteredCADFiles.AddRange(_currentViewingModelFiles);
				}
			}

			List<ProjectFolder> filteredProjects = GetFilteredProjects();

			if(_filterOptions.ShowOnlyCommonFiles)
			{
				// Drops files in non-common folders and files whose folder is absent from
				// _projectFolderDictionary. The loops run backwards so RemoveAt skips nothing.
				for(int i = filteredCADFiles.Count - 1; i >= 0; i--)
				{
					if(!_projectFolderDictionary.TryGetValue(filteredCADFiles[i].FolderId, out ProjectFolder projectFolder) || !projectFolder.IsCommonFolder)
					{
						filteredCADFiles.RemoveAt(i);
					}
				}
			}
			else if (!_filterOptions.ShowCommonFiles)
			{
				if(_currentFolder != null)
				{
					if(_currentFolder.IsCommonFolder)
					{
						filteredCADFiles.Clear();
					}
				}
				else
				{
					//Remove common folder files if currently showing a project folder list that contains such a folder
					for (int i = filteredCADFiles.Count - 1; i >= 0; i--)
					{
						// Files whose FolderId is missing from _projectFolderDictionary are kept.
						if (_projectFolderDictionary.TryGetValue(filteredCADFiles[i].FolderId, out ProjectFolder fileFolder) && fileFolder.IsCommonFolder)
						{
							filteredCADFiles.RemoveAt(i);
						}
					}
				}
			}

			// Folders come first in the result, files after them.
			if (_filterOptions.ProjectsListing && filteredProjects.Count > 0)
			{
				filteredList.AddRange(filteredProjects);
			}

			// Case-insensitive, current-culture substring match on file names; the folders added
			// above are not name-filtered here.
			if (!string.IsNullOrEmpty(_filterOptions.FilterString) && _filterOptions.FilterStringEnabled)
			{
				for(int i = filteredCADFiles.Count - 1; i >= 0; i--)
				{
					if(filteredCADFiles[i].Name.IndexOf(_filterOptions.FilterString, StringComparison.CurrentCultureIgnoreCase) < 0)
					{
						filteredCADFiles.RemoveAt(i);
					}
				}
			}

			filteredList.AddRange(filteredCADFiles);

			//Assign results to current listing.
			SetCurrentListing(filteredList.ToArray());
		}

		/// <summary>
		/// Sorts in place, so at the root the stored _modelFiles or _cachedModelFiles order changes
		/// too.
		/// </summary>
		protected override void SortListing()
		{
			SortProjects();

			if (_currentViewingModelFiles != null && _currentViewingModelFiles.Length > 0)
			{
				Array.Sort(_currentViewingModelFiles, new CADFileSorter(_filterOptions.SortType));
			}
		}

		/// <summary>
		/// Takes the handler's whole cached list and marks the cached side dirty; the rebuild waits
		/// for the next GetCurrentListing with CachedOnly.
		/// </summary>
		private void OnCachedModelsListingChanged()
		{
			CADFile[] cachedModels = _serverCacheHandler.GetCachedModels();
			SetCachedModelFiles(cachedModels);
		}
	}
}
