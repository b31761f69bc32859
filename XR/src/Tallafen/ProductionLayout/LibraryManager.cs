using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.ModelSelect;
using XR.Utility;
using CADFile = XR.External.CADFile;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Sorts CAD files into named libraries or scenery, keeping separate server and local cache
    /// copies of every collection.
    /// </summary>
    public class LibraryManager : MonoBehaviour
    {
        public static LibraryManager Instance { get; private set; }

        // All the components that have been assigned to a library.
        // All library components will have a Property that specifies this.
        // PropertyName = ":Lib_Component" (PROPERTY_LIB const)
        // PropertyValue = Name of Library
        private Dictionary<Guid, CADFile> _components = new Dictionary<Guid, CADFile>();
        /// <summary>
        /// Cache counterpart of _components, used while the web client is disabled.
        /// </summary>
        private Dictionary<Guid, CADFile> _cachedComponents = new Dictionary<Guid, CADFile>();

        /// <summary>
        /// Keyed by library name; the library folder dictionaries below hold the files.
        /// </summary>
        private readonly Dictionary<string, int> _libraries = new Dictionary<string, int>();

        /// <summary>
        /// A collection that stores CADFiles that ARE NOT FOUND in Library Folders
        /// </summary>
        private List<CADFile> _sceneryFiles = new List<CADFile>();

        private List<CADFile> _cachedSceneryFiles = new List<CADFile>();

        private Dictionary<string, ProjectFolder> _libraryProjectFolderDictionary =
            new Dictionary<string, ProjectFolder>();

        private Dictionary<string, ProjectFolder> _cachedLibraryProjectFolderDictionary =
            new Dictionary<string, ProjectFolder>();

        private Dictionary<Guid, ProjectFolder> _sceneryProjectFolderDictionary =
            new Dictionary<Guid, ProjectFolder>();

        private Dictionary<Guid, ProjectFolder> _cachedSceneryProjectFolderDictionary =
            new Dictionary<Guid, ProjectFolder>();

        public const string PROPERTY_LIB = ":Lib_Component";
        public const string FOLDER_LIBRARY_TYPE = "Library";

        private ProjectFolder[] _rootSceneryFolders;
        private ProjectFolder[] _cachedRootSceneryFolders;

        private CADFile[] _filteredSceneryFiles;
        private CADFile[] _filteredCachedSceneryFiles;

        private bool _libraryDataSet;
        private bool _cachedLibraryDataSet;

        /// <summary>
        /// Paged mode is fixed at Awake from preferences; in it, library folders come from
        /// ObtainComponentLibrariesFromWeb rather than Refresh.
        /// </summary>
        private bool _isPagedMode = false;
        private ProjectFolder[] _pagedModeLibraryFolders = null;

        /// <summary>
        /// Returns the values of <see cref="_libraryProjectFolderDictionary"/>
        /// </summary>
        /// <param name="usingCachedOnlyView">Whether to return the data associated with cached models only</param>
        /// <returns>ProjectFolders representing "Libraries"</returns>
        public ProjectFolder[] GetLibraryProjectFolders(bool usingCachedOnlyView)
        {
            // Cached view ignores paged mode entirely.
            if(usingCachedOnlyView)
                return _cachedLibraryProjectFolderDictionary.Values.ToArray();
            else
            {
                if (_isPagedMode)
                {
                    // Null until ObtainComponentLibrariesFromWeb has run.
                    return _pagedModeLibraryFolders;
                }
                else
                {
                    return _libraryProjectFolderDictionary.Values.ToArray();
                }
            }
        }

        public CADFile[] GetFilteredSceneryFiles(bool usingCachedOnlyView)
        {
            return usingCachedOnlyView ? _filteredCachedSceneryFiles : _filteredSceneryFiles;
        }

        public ProjectFolder[] GetRootSceneryFolders(bool usingCachedOnlyView)
        {
            return usingCachedOnlyView ? _cachedRootSceneryFolders : _rootSceneryFolders;
        }

        /// <summary>
        /// Reports readiness for whichever source is active, server or local cache.
        /// </summary>
        public bool LibraryDataSet
        {
            get
            {
                if (WebClientManager.Instance.IsEnabled)
                {
                    return _libraryDataSet;
                }
                else
                {
                    return _cachedLibraryDataSet;
                }
            }
        }

        public bool IsPagedMode
        {
            get { return _isPagedMode; }
        }

        /// <summary>
        /// Blocks the calling thread until any server lookup finishes.
        /// </summary>
        public CADFile GetCADFileFromGUID(Guid modelId)
        {
            if (!WebClientManager.Instance.IsEnabled)
            {
                if (_cachedComponents.ContainsKey(modelId))
                {
                    return _cachedComponents[modelId];
                }
                else
                {
                    Debug.LogWarning("Missing component in cache: " + modelId);
                }
            }
            else
            {
                if (_components.ContainsKey(modelId))
                {
                    return _components[modelId];
                }

                // Checked after the dictionary lookup, so an empty GUID registered there is still
                // returned.
                if (modelId == Guid.Empty)
                {
                    return null;
                }

                if (_isPagedMode)
                {
                    // Only ask the paged cache once before we fall back on
                    // WebClientManager. This is required because paged mode
                    // doesn't capture all CADFiles in its paged listing cache.
                    //
                    var result = PagedListingManager.Instance.AcquireIndividualCADFile(modelId, true, false);

                    if(result.CADFile != null)
                    {
                        return result.CADFile;
                    }
                }

                // Task.Run runs the async call off the calling thread, so waiting on Result does
                // not stall on a continuation queued back to the Unity main thread.
                var t = Task.Run(() =>
                {
                    return WebClientManager.Instance.GetCADFileAsync(modelId, true);
                });
                // Result blocks; the whole method returns null on any error.
                var (cadFile, error) = t.Result;
                if (string.IsNullOrEmpty(error))
                {
                    return cadFile;
                }
                else
                {
                    Debug.LogError($"Failed to obtain CADFile with GUID = {modelId} from TVP");
                    Debug.LogWarning("Missing component: " + modelId);
                }
            }

            return null;
        }

        /// <summary>
        /// Should asynchronously return with reference to requested CADFile associated with the GUID given
        /// </summary>
        /// <param name="modelId">GUID for CADFile</param>
        /// <returns>Awaitable that returns CADFile</returns>
        public async Task<CADFile> GetCADFileFromGUIDAsync(Guid modelId)
        {
            if (!WebClientManager.Instance.IsEnabled)
            {
                if (_cachedComponents.ContainsKey(modelId))
                {
                    return _cachedComponents[modelId];
                }
                else
                {
                    Debug.LogWarning("Missing component in cache: " + modelId);
                }
            }
            else
            {
                if (_components.ContainsKey(modelId))
                {
                    return _components[modelId];
                }

                if (modelId == Guid.Empty)
                {
                    return null;
                }

                if (_isPagedMode)
                {
                    // Only ask the paged cache once before we fall back on
                    // WebClientManager. This is required because paged mode
                    // doesn't capture all CADFiles in its paged listing cache.
                    //
                    var result = await PagedListingManager.Instance.AcquireIndividualCADFileAsync(modelId, true, false);

                    if(result.CADFile != null)
                    {
                        return result.CADFile;
                    }
                }

                var (cadFile, error) = await WebClientManager.Instance.GetCADFileAsync(modelId, true);
                if (string.IsNullOrEmpty(error))
                {
                    return cadFile;
                }
                else
                {
                    Debug.LogError($"Failed to obtain CADFile with GUID = {modelId} from TVP");
                    Debug.LogWarning("Missing component: " + modelId);
                }
            }

            return null;
        }

        public bool IsSceneryFile(CADFile file)
        {
            if (!WebClientManager.Instance.IsEnabled)
            {
                return _cachedSceneryFiles.Contains(file);
            }
            else
            {
                if (_isPagedMode)
                {
                    // paged mode doesn't populate '_sceneryFiles' so we need
                    // to use the property on the cad file itself. The files
                    // came from the library paged listing cache so the property
                    // should be present already.
                    //
                    PagedListingManager.Instance.EnsureCADFileCapturedInPagedCache(file);
                    // An empty or missing library property means the file is scenery.
                    return String.IsNullOrEmpty(file.GetProperty(PROPERTY_LIB));
                }
                else
                {
                    return _sceneryFiles.Contains(file);
                }
            }
        }

        /// <summary>
        /// Returns a copy so filtering never changes the source scenery list.
        /// </summary>
        private CADFile[] FilteredSceneryFiles(ref List<CADFile> sceneryFiles)
        {
            var filteredSceneryFilesToSort = new List<CADFile>(sceneryFiles);
            return filteredSceneryFilesToSort.ToArray();
        }

        /// <summary>
        /// Filters <see cref="LibraryManager._sceneryProjectFolderDictionary"/>, <see cref="LibraryManager._rootSceneryFolders"/>,
        /// and <see cref="LibraryManager._filteredSceneryFiles"/> so they can be properly displayed in CAD File Listing
        /// </summary>
        /// <param name="projectFolders"></param>
        /// <param name="usingCachedOnly"></param>
        /// <returns>The "Current" <see cref="ProjectFolder"/></returns>
        public ProjectFolder FilterSceneryFiles(ProjectFolder[] projectFolders, bool usingCachedOnly, ProjectFolder currentProject = null)
        {
            if(usingCachedOnly)
            {
                return FilterSceneryFiles(projectFolders, usingCachedOnly, ref _cachedSceneryProjectFolderDictionary,
                    ref _cachedRootSceneryFolders, currentProject);
            }

            return FilterSceneryFiles(projectFolders, usingCachedOnly, ref _sceneryProjectFolderDictionary,
                ref _rootSceneryFolders, currentProject);
        }

        /// <summary>
        /// Rebuilds the folder tree from clones, adds the scenery files and drops emptied folders;
        /// returns currentProject's rebuilt folder only if it still holds selectables.
        /// </summary>
        public ProjectFolder FilterSceneryFiles(ProjectFolder[] projectFolders, bool usingCachedOnly,
            ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] targetRootFolders, ProjectFolder currentProject = null)
        {
            // Make a deep copy of the project folders so we don't touch the original data (as it's shared with ModelSelectView)
            ProjectFolder[] projectFoldersClone = null;
            if (projectFolders != null)
            {
                int numFolders = projectFolders.Length;
                projectFoldersClone = new ProjectFolder[numFolders];
                for (int i = 0; i < numFolders; i++)
                {
                    projectFoldersClone[i] = projectFolders[i].Clone();
                }
            }

            // Everything from the previous filter is discarded before rebuilding.
            targetDictionary.Clear();
            targetRootFolders = null;

            if (usingCachedOnly)
            {
                _filteredCachedSceneryFiles = FilteredSceneryFiles(ref _cachedSceneryFiles);
            }
            else
            {
                _filteredSceneryFiles = FilteredSceneryFiles(ref _sceneryFiles);
            }
            

            if (projectFoldersClone != null)
            {
                // Add project folders to dictionary first so we can easily check existence later
                for (int i = 0; i < projectFoldersClone.Length; ++i)
                {
                    // Duplicate folder IDs keep the first clone.
                    if (!targetDictionary.ContainsKey(projectFoldersClone[i].Id))
                        targetDictionary.Add(projectFoldersClone[i].Id, projectFoldersClone[i]);
                }
            }

            // Linking must follow the full dictionary fill, since a child may appear before its
            // parent.
            LinkProjectFolders(projectFoldersClone, ref targetDictionary, ref targetRootFolders);

            if (usingCachedOnly)
            {
                // File folders unknown to the tree become new root folders here.
                AssignCADFiles(ref _filteredCachedSceneryFiles, ref targetDictionary, ref targetRootFolders);
            }
            else
            {
                AssignCADFiles(ref _filteredSceneryFiles, ref targetDictionary, ref targetRootFolders);
            }

            // Sanitizing after files are assigned lets folders that remain empty be removed.
            SanitizeSceneryProjectFolders(usingCachedOnly, ref targetRootFolders);

            RefreshProjectFoldersCounts(targetRootFolders);

            if (currentProject != null && targetDictionary.ContainsKey(currentProject.Id) && targetDictionary[currentProject.Id].SelectableCount != 0)
                return targetDictionary[currentProject.Id];
            return null;
        }

        /// <summary>
        /// Rebuilds server-side libraries and scenery; _components is never cleared, so entries
        /// from earlier refreshes remain.
        /// </summary>
        public void Refresh(ref CADFile[] modelFiles)
        {
            //Clear library dictionary
            _libraryProjectFolderDictionary.Clear();

            // Clear list of scenery files as we will use the list later to recreate filtered lists.
            _sceneryFiles.Clear();

            // Sort files into _libraryProjectFolderDictionary and _sceneryFiles based on library games object.
            // Also keep a dictionary of all components by ID.
            SortModelFiles(ref modelFiles, ref _sceneryFiles, ref _libraryProjectFolderDictionary, ref _components);

            RefreshProjectFoldersCounts(_libraryProjectFolderDictionary.Values.ToArray());
            _libraryDataSet = true;
        }

        /// <summary>
        /// Cache counterpart of Refresh; _cachedComponents is likewise only added to.
        /// </summary>
        public void RefreshCache(ref CADFile[] cachedModelFiles)
        {
            //Clear library dictionary
            _cachedLibraryProjectFolderDictionary.Clear();

            // Clear list of scenery files as we will use the list later to recreate filtered lists.
            _cachedSceneryFiles.Clear();

            // Sort files into _libraryProjectFolderDictionary and _cachedSceneryFiles based on library games object.
            // Also keep a dictionary of all components by ID.
            SortModelFiles(ref cachedModelFiles, ref _cachedSceneryFiles, ref _cachedLibraryProjectFolderDictionary, ref _cachedComponents);

            RefreshProjectFoldersCounts(_cachedLibraryProjectFolderDictionary.Values.ToArray());
            _cachedLibraryDataSet = true;
        }

        /// <summary>
        /// Blocks until the server returns categories; each category becomes one library folder.
        /// </summary>
        public void ObtainComponentLibrariesFromWeb()
        {
            var t = Task.Run(() =>
            {
                return WebClientManager.Instance.GetLibraryComponentCategoriesAsync();
            });
            var (libraryCategories, error) = t.Result;
            // libraryCategories is used without checking error first.
            ProjectFolder[] projectFolders = new ProjectFolder[libraryCategories.Count];
            for (int i = 0; i < libraryCategories.Count; ++i)
            {
                projectFolders[i] = libraryCategories[i].ToProjectFolder();
            }
            _pagedModeLibraryFolders = GetSanitizedComponentLibraryFoldersForPagedMode(projectFolders);
            _libraryDataSet = true;
        }

        private void LinkProjectFolders(ProjectFolder[] projectFolders, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] rootFoldersCollection)
        {
            List<ProjectFolder> rootProjectFolders = new List<ProjectFolder>();

            if (projectFolders != null)
            {
                // Link sub-folders and assemble root folders collection for future use
                for (int i = 0; i < projectFolders.Length; ++i)
                {
                    // If the current folder is not a root folder, link/reference the parent folder to this folder's data
                    var parentId = projectFolders[i].ParentId;
                    if (parentId != Guid.Empty)
                    {
                        // The parent must be in targetDictionary or this throws
                        // KeyNotFoundException.
                        projectFolders[i].SetParentFolder(targetDictionary[parentId]);
                        targetDictionary[parentId].AddSubFolder(projectFolders[i]);
                    }
                    // Else this folder is a root folder and needs to be added to the rootFoldersCollection
                    else
                    {
                        rootProjectFolders.Add(projectFolders[i]);
                    }
                }
            }

            rootFoldersCollection = rootProjectFolders.ToArray();
        }

        private void SortModelFiles(ref CADFile[] modelFiles, ref List<CADFile> sceneryFiles,
            ref Dictionary<string, ProjectFolder> targetDictionary,
            ref Dictionary<Guid, CADFile> componentsDictionary)
        {
            if (modelFiles != null)
            {
                foreach (var file in modelFiles)
                {
                    // A non-empty library property puts the file in that library; otherwise it is
                    // scenery.
                    var libName = file.GetProperty(PROPERTY_LIB);
                    if (!string.IsNullOrEmpty(libName))
                    {
                        // Add this CADFile to appropriate project folder collection
                        AddFileToLibrary(file, libName, ref targetDictionary);
                    }
                    else
                    {
                        sceneryFiles.Add(file);
                    }

                    // The first file seen for an ID is kept.
                    if (!componentsDictionary.ContainsKey(file.Id))
                    {
                        componentsDictionary.Add(file.Id, file);
                    }
                }
            }
        }

        private void AssignCADFiles(ref CADFile[] modelFiles, ref Dictionary<Guid, ProjectFolder> targetDictionary, ref ProjectFolder[] rootFoldersCollection)
        {
            if (modelFiles != null)
            {
                // Assign filtered CADFiles to ProjectFolder dictionary
                List<ProjectFolder> nonExistingProjectFolders = new List<ProjectFolder>();
                foreach (CADFile file in modelFiles)
                {
                    // Files are grouped by FolderId; a missing folder is created from the file's
                    // folder name.
                    var pFolderID = file.FolderId;
                    // Create project folder if it doesn't exist
                    if (!targetDictionary.ContainsKey(pFolderID))
                    {
                        var pFolderName = file.Folder;
                        var projectFolder = new ProjectFolder
                        {
                            Name = pFolderName,
                            Id = pFolderID,
                            Type = pFolderName,
                            Description = pFolderName
                        };
                        targetDictionary.Add(pFolderID, projectFolder);
                        nonExistingProjectFolders.Add(projectFolder);
                    }
                    targetDictionary[pFolderID].AddProjectSelectable(file);
                }

                // Consolidate rootProjectFolders with nonExistingProjectFolders
                if (nonExistingProjectFolders.Count > 0)
                {
                    // New folders are placed ahead of the existing roots.
                    nonExistingProjectFolders.AddRange(rootFoldersCollection);
                    rootFoldersCollection = nonExistingProjectFolders.ToArray();
                }
            }
        }

        private void SanitizeSceneryProjectFolders(bool usingCachedOnly, ref ProjectFolder[] targetRootFolders)
        {
            var sanitizedList = new List<ProjectFolder>(targetRootFolders);
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = sanitizedList.Count - 1; i >= 0; --i)
            {
                // Cached views are never treated as paged.
                var isPaged = PreferenceManager.Instance.UsePagedModelListing && !usingCachedOnly;
                var isSanitized = sanitizedList[i].SanitizeProjectFolder(EModelListingSelectableType.CADFile, isPaged);
                if (isSanitized)
                {
                    sanitizedList.RemoveAt(i);
                }
            }
            targetRootFolders = sanitizedList.ToArray();
        }

        private ProjectFolder[] GetSanitizedComponentLibraryFoldersForPagedMode(ProjectFolder[] allLibraries)
        {
            var sanitizedList = new List<ProjectFolder>(allLibraries);
            for (int i = sanitizedList.Count - 1; i >= 0; --i)
            {
                var isPaged = PreferenceManager.Instance.UsePagedModelListing;
                var isSanitized = sanitizedList[i].SanitizeProjectFolder(EModelListingSelectableType.CADFile, isPaged);
                if (isSanitized)
                {
                    sanitizedList.RemoveAt(i);
                }
            }
            return sanitizedList.ToArray();
        }

        private void RefreshProjectFoldersCounts(ProjectFolder[] projectFolders)
        {
            if (projectFolders == null)
                return;

            for (int i = 0; i < projectFolders.Length; ++i)
            {
                // Counts refresh only from roots, which are assumed to cover their subfolders.
                if (projectFolders[i].ParentFolder == null)
                {
                    projectFolders[i].RefreshChildCounts();
                }
            }
        }

        /// <summary>
        /// Add a file to the dictionary of libraries.
        /// </summary>
        private void AddFileToLibrary(CADFile file, string libraryName, ref Dictionary<string, ProjectFolder> targetDictionary)
        {
            if (!targetDictionary.ContainsKey(libraryName))
            {
                // Library folders get no Id, so they are found by name only.
                targetDictionary.Add(libraryName, new ProjectFolder
                {
                    Name = libraryName,
                    Type = FOLDER_LIBRARY_TYPE
                });
            }
            targetDictionary[libraryName].AddProjectSelectable(file);
        }

        private void Awake()
        {
            // First instance wins; later ones remove only this component, not their GameObject.
            if (Instance == null)
            {
                Instance = this;
                _isPagedMode = PreferenceManager.Instance.UsePagedModelListing;
                ListingManager.Instance.SetLibraryManager(this);
            }
            else
                Destroy(this);
        }
    }
}
