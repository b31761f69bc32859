using Tallafen.ProductionLayout;
using System;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ManageCache;

namespace XR.ModelSelect
{
  ///-Singleton class to mannage the listings of data for use in the Select Model panel and its overlays
  public class ListingManager
  {
    /// <summary>
    /// Numeric values are fixed explicitly so stored or serialised values keep their meaning if
    /// members are reordered.
    /// </summary>
    public enum DisplayType
    {
      None = 0,
      Models = 1,
      Guides = 2,
      Panoramic = 3,
      Experiences = 4,
      AddComponent = 5
    }

    //---External Variables---
    public Action RefreshCompleteAction;

    public Action<string, string, bool> OnRefreshErrorAction;

    private BaseSelectModelViewModel.MenuType _currentSelectModelMenuType = BaseSelectModelViewModel.MenuType.None;

    //---Classes---
    ///-SelectableRefreshManager for refreshing the required data
    private SelectableRefreshManager _refreshManager;

    ///-Current display mode
    private EDataViewMode _currentDataViewMode;

    ///-ModelListManager for managing the listing of CAD Files
    private ModelListingManager _modelListingManager;
    ///-ModelListManager for managing the listing of Guide Files
    private GuideListingManager _guidesListingManager;
    ///-PanoramicListManager for managing the listing of Panoramic Files
    private PanoramicListingManager _panoramicListingManager;

    private ExperienceListingManager _experienceListingManager;

    private ComponentListingManager _componentListingManager;

    ///-Current SelectableListingManager being used
    private SelectableListingManager _currentSelectableListingManager;

    private SelectableListingFilterOptions _currentFilteringOptions;

    private ProjectFolder[] _projectFolders;

    private CADFile[] _cadFiles;

    private ServerCacheHandler _serverCacheHandler;

    //---Functions---
    private static ListingManager _instance = new ListingManager();
    /// <summary>
    /// Created eagerly in the static initialiser, so ApplicationManager.Instance must be available
    /// when ListingManager is first touched.
    /// </summary>
    public static ListingManager Instance
    {
      get
      {
        return _instance;
      }
    }

    public ProjectFolder[] ProjectFolders
    {
      get
      {
        return _projectFolders;
      }
    }

    ///-Constructor
    ///-CALLED INTERNALLY
    private ListingManager()
    {
      _modelListingManager = new ModelListingManager();
      _guidesListingManager = new GuideListingManager();
      _panoramicListingManager = new PanoramicListingManager();
      _experienceListingManager = new ExperienceListingManager();
      _componentListingManager = new ComponentListingManager();

      _currentSelectableListingManager = _modelListingManager;

      // Any change of server connection drops all cached listing data in the child managers.
      ApplicationManager.Instance.TVPConnectionChanged += ClearData;
    }

    ///-Destructor
    ///-CALLED EXTERNALLY
    ~ListingManager()
    {
      // Runs only at finalisation; the static instance stays referenced, so this unsubscribe is
      // not reached while the type is in use.
      ApplicationManager.Instance.TVPConnectionChanged -= ClearData;
    }

    ///-Sets back to frist load state
    ///-CALLED INTERNALLY
    public void ResetListingManagerState()
    {
      // Callbacks are cleared so a screen that reopens must subscribe again; stale handlers from a
      // closed screen are not invoked.
      _currentSelectModelMenuType = BaseSelectModelViewModel.MenuType.None;
      _currentDataViewMode = EDataViewMode.None;
      RefreshCompleteAction = null;
      OnRefreshErrorAction = null;
    }

    ///-Sets the RefreshManager to use
    ///-CALLED EXTERNALLY
    public void SetRefreshManager(SelectableRefreshManager refreshManager)
    {
      _refreshManager = refreshManager;
      // The refresh manager's callbacks are routed through this class so subscribers can be
      // swapped without touching the refresh manager.
      _refreshManager.OnRefreshCompleteAction = OnRefreshComplete;
      _refreshManager.OnRefreshErrorAction = OnRefreshError;
    }

    ///-Change the display mode, taking a enum DataViewMode
    ///-CALLED EXTERNALLY
    ///-Returns wether the mode has been changed this call
    public bool ChangeDisplayMode(BaseSelectModelViewModel.MenuType newMenuType, EDataViewMode newDisplayType, SelectableListingFilterOptions filterOptions)
    {
      bool modeChanged = false;

      //If the menu type has been changed
      if (_currentSelectModelMenuType != newMenuType)
      {
        _currentSelectModelMenuType = newMenuType;
        modeChanged = true;
      }

      //Change the selectableListing manager based on the enum, which maps to an instance manager for that type
      if (_currentDataViewMode != newDisplayType)
      {
        _currentDataViewMode = newDisplayType;
        switch (_currentDataViewMode)
        {
          case (EDataViewMode.CADFiles):
            _currentSelectableListingManager = _modelListingManager;
            break;
          case (EDataViewMode.Guides):
            _currentSelectableListingManager = _guidesListingManager;
            break;
          case (EDataViewMode.Panoramics):
            _currentSelectableListingManager = _panoramicListingManager;
            break;
          case (EDataViewMode.Experiences):
            _currentSelectableListingManager = _experienceListingManager;
            break;
          case EDataViewMode.Libraries:
          case EDataViewMode.Loaded:
          case EDataViewMode.Recent:
          case EDataViewMode.Scenery:
          case EDataViewMode.Points:
          case EDataViewMode.Posed:
          case EDataViewMode.Caldedor:
            _currentSelectableListingManager = _componentListingManager;
            _componentListingManager.ChangeViewMode(_currentDataViewMode, false);
            break;
          default:
            break;
        }

        // A copy is kept so later changes to the caller's options object do not alter the stored
        // state.
        _currentFilteringOptions = new SelectableListingFilterOptions(filterOptions);

        // When filtering state changes and project folders are not being listed, the root listing
        // is opened with a null folder.
        if (_currentSelectableListingManager.SetFilteringState(_currentFilteringOptions))
        {
          if (!_currentFilteringOptions.ProjectsListing)
          {
            _currentSelectableListingManager.OpenProjectFolder(null);
          }
        }

        // Returns true if either the menu type or the view mode changed.
        modeChanged = true;
      }

      return modeChanged;
    }

    /// <summary>
    /// Same mapping as ChangeDisplayMode but leaves the menu type alone and reuses the last stored
    /// filter options.
    /// </summary>
    public bool ChangeDisplayType(EDataViewMode newDisplayType)
    {
      var modeChanged = false;

      //Change the selectableListing manager based on the enum, which maps to an instance manager for that type
      if (_currentDataViewMode != newDisplayType)
      {
        _currentDataViewMode = newDisplayType;
        switch (_currentDataViewMode)
        {
          case (EDataViewMode.CADFiles):
            _currentSelectableListingManager = _modelListingManager;
            break;
          case (EDataViewMode.Guides):
            _currentSelectableListingManager = _guidesListingManager;
            break;
          case (EDataViewMode.Panoramics):
            _currentSelectableListingManager = _panoramicListingManager;
            break;
          case (EDataViewMode.Experiences):
            _currentSelectableListingManager = _experienceListingManager;
            break;
          case EDataViewMode.Libraries:
          case EDataViewMode.Loaded:
          case EDataViewMode.Recent:
          case EDataViewMode.Scenery:
          case EDataViewMode.Points:
          case EDataViewMode.Posed:
          case EDataViewMode.Caldedor:
            _currentSelectableListingManager = _componentListingManager;
            _componentListingManager.ChangeViewMode(_currentDataViewMode, false);
            break;
          default:
            break;
        }

        // Uses the options stored by earlier calls; before any ChangeDisplayMode or
        // FilterOptionsChanged call these are unset.
        if (_currentSelectableListingManager.SetFilteringState(_currentFilteringOptions))
        {
          if (!_currentFilteringOptions.ProjectsListing)
          {
            _currentSelectableListingManager.OpenProjectFolder(null);
          }
        }

        modeChanged = true;
      }

      return modeChanged;
    }

    ///-On change in filter options, will apply new filtering to listing
    ///-CALLED EXTERNALLY
    public void FilterOptionsChanged(SelectableListingFilterOptions filterOptions, bool refreshFilter = true)
    {
      _currentFilteringOptions = new SelectableListingFilterOptions(filterOptions);
      // The child receives the caller's object, while this class keeps its own copy.
      _currentSelectableListingManager.ChangeFilterState(filterOptions, refreshFilter);
    }

    ///-Sets the master list of project folders
    ///-CALLED EXTERNALLY
    public void SetProjects(ProjectFolder[] projectFolders)
    {
      _projectFolders = projectFolders;

      _modelListingManager.SetProjects(_projectFolders);
      _guidesListingManager.SetProjects(_projectFolders);
      _panoramicListingManager.SetProjects(_projectFolders);
      _experienceListingManager.SetProjects(_projectFolders);
      _componentListingManager.SetProjects(_projectFolders);
    }

    ///-Sets the master list of CAD Files
    ///-CALLED EXTERNALLY
    public void SetModelFiles(CADFile[] cadFiles)
    {
      _cadFiles = cadFiles;

      _modelListingManager.SetModelFiles(_cadFiles);
      _experienceListingManager.SetModelFiles(_cadFiles);
      _componentListingManager.SetModelFiles(_cadFiles);
    }

    public async Task<AcquireCADFileResult> GetModelByIDAsync(Guid ID, bool forceAcquireFromServer = false)
    {
      // An empty Guid is rejected before any lookup.
      if (ID == Guid.Empty)
      {
        return new AcquireCADFileResult("Empty request GUID, can not obtain CADFile");
      }

      // The local listing is checked first unless the caller forces a server fetch.
      if (!forceAcquireFromServer)
      {
        CADFile foundModel = _modelListingManager.GetModelByID(ID);
        if (foundModel != null)
        {
          return new AcquireCADFileResult(foundModel);
        }
      }

      return await PagedListingManager.Instance.AcquireIndividualCADFileAsync(ID, true, forceAcquireFromServer);
    }

    public CADFile UpdateIndividualCADFile(Guid modelID)
    {
      // The fresh copy comes from the file cache; null is returned when nothing is cached there.
      CADFile foundCADFile = Managers.Get<FileCacheManager>().GetModel(modelID);
      if (foundCADFile == null)
      {
        Debug.Log("Updated CAD File not obtained, might be working offline");
        return foundCADFile;
      }

      if (_cadFiles == null)
      {
        Debug.Log("CAD File listing not obtained");
        return foundCADFile;
      }

      for (int i = 0; i < _cadFiles.Length; i++)
      {
        // Matching uses CADFile.Equals; the cached image is carried over because the fresh copy is
        // replaced into the master array.
        if (_cadFiles[i].Equals(foundCADFile))
        {
          foundCADFile.Image = _cadFiles[i].Image;
          _cadFiles[i] = foundCADFile;
          Debug.LogWarning("Found matching CADFile to overwrite with new information");
        }
      }

      _modelListingManager.UpdateIndividualCADFile(foundCADFile);
      _experienceListingManager.UpdateIndividualCADFile(foundCADFile);

      return foundCADFile;
    }

    ///-Sets the master list of Guide Files
    ///-CALLED EXTERNALLY
    public void SetGuideFiles(Guide[] guideFiles)
    {
      _guidesListingManager.SetGuideFiles(guideFiles);
    }

    ///-Sets the master list of Panoramic Files
    ///-CALLED EXTERNALLY
    public void SetPanoramicFiles(PanoramicFile[] panoramicFiles)
    {
      _panoramicListingManager.SetPanoramicFiles(panoramicFiles);
    }

    public void SetLibraryManager(LibraryManager libraryManager)
    {
      _componentListingManager.SetLibraryManager(libraryManager);

      // Library data counts as a completed refresh, so subscribers are notified immediately.
      if (RefreshCompleteAction != null)
      {
        RefreshCompleteAction();
      }
    }

    public void SetServerCacheHandler(ServerCacheHandler serverCacheHandler)
    {
      _serverCacheHandler = serverCacheHandler;
      _modelListingManager.SetServerCacheHandler(_serverCacheHandler);
      _guidesListingManager.SetServerCacheHandler(_serverCacheHandler);
      _panoramicListingManager.SetServerCacheHandler(_serverCacheHandler);
      _experienceListingManager.SetServerCacheHandler(_serverCacheHandler);
      _componentListingManager.SetServerCacheHandler(_serverCacheHandler);
    }

    ///-Clear the data stored in this class manager and children
    ///-CALLED EXTERNALLY
    public void ClearData()
    {
      _modelListingManager.ClearData();
      _guidesListingManager.ClearData();
      _panoramicListingManager.ClearData();
      _experienceListingManager.ClearData();
      _componentListingManager.ClearData();
    }

    ///-Clear the project folder data stored in this class manager and children
    ///-CALLED EXTERNALLY
    public void ClearProjects()
    {
      _projectFolders = null;

      _modelListingManager.ClearProjects();
      _guidesListingManager.ClearProjects();
      _panoramicListingManager.ClearProjects();
      _experienceListingManager.ClearProjects();
      _componentListingManager.ClearProjects();
    }

    ///-Clears the model data stored in the children
    ///-CALLED EXTERNALLY
    public void ClearModels()
    {
      // Guides and panoramics are not model-backed, so only the three model-aware managers are
      // cleared.
      _cadFiles = null;

      _modelListingManager.ClearModelFiles();
      _experienceListingManager.ClearModelFiles();
      _componentListingManager.ClearModelFiles();
    }

    public void SetCurrentListingShowingCachedFiles(bool showingCachedFiles)
    {
      _currentSelectableListingManager.SetCurrentlyShowingCachedSelectables(showingCachedFiles);
    }

    ///-Force Refreshes the current listing by resetting its state
    ///-CALLED BY EXTERNALLY
    public void ForceRefreshCurrentListing()
    {
      _currentSelectableListingManager.ForceRefreshCurrentListing();
    }

    public void ForceFilterListing()
    {
      _currentSelectableListingManager.ForceFilterListing();
    }

    ///-Returns wether the current listing manager requires a data refresh
    ///-CALLED EXTERNALLY
    public bool RefreshRequired()
    {
      return _currentSelectableListingManager.InitialRefreshRequired;
    }

    ///-Returns the current listing manager listing of CAD Files
    ///-Invokes a refresh of data before retrieval if data requires it
    ///-CALLED EXTERNALLY
    public ModelListingSelectable[] GetCurrentListing(bool usePagedFolderSanitization)
    {
      // The first request triggers a refresh; while it runs null is returned, so callers must
      // expect null and wait for RefreshCompleteAction.
      if (_currentSelectableListingManager.InitialRefreshRequired)
      {
        RefreshListingData();
      }

      if (_refreshManager.IsRefreshing)
      {
        return null;
      }

      return _currentSelectableListingManager.GetCurrentListing(usePagedFolderSanitization);
    }

    public void RequestCurrentListingPageAsync(BaseListingPageQuery query, Action<ListingPageResult> onComplete)
    {
      _currentSelectableListingManager.RequestCurrentListingPageAsync(query, onComplete);
    }

    ///-Gets the current project folder of the current listing manager
    ///-CALLED EXTERNALLY
    public ProjectFolder GetCurrentFolder()
    {
      return _currentSelectableListingManager.CurrentFolder;
    }
    ///-Navigates the current listing manager, setting displaying project to projectFolder
    ///-Folder wil be parsed and sorted appropriately to display the correct data
    ///-CALLED EXTERNALLY
    public void OpenProjectFolder(ProjectFolder projectFolder)
    {
      _currentSelectableListingManager.OpenProjectFolder(projectFolder);
    }

    public void PageBack()
    {
      _currentSelectableListingManager.PageBack();
    }

    public bool PageBackAvailable()
    {
      return _currentSelectableListingManager.PageBackAvailable();
    }

    ///-Invokes the refreshing of CAD Files via the manager
    ///-Called for initial loading and for refreshing via UI button
    ///-CALLED EXTERNALLY
    public void RefreshModelListingData(bool forceRefresh)
    {
      _refreshManager.RefreshModels(forceRefresh);
    }

    ///-Invokes a refresh of data based on the data currently being displayed
    ///-CALLED INTERNALLY
    public void RefreshListingData()
    {
      // The flag is cleared before refreshing so a following call does not start a second refresh.
      _currentSelectableListingManager.SetInitialRefreshState(false);

      switch (_currentDataViewMode)
      {
        case (EDataViewMode.CADFiles):
        case (EDataViewMode.Experiences):
        case EDataViewMode.Libraries:
        case EDataViewMode.Scenery:
          // With paged listing or no web client, only the project folders are refreshed and item
          // data is fetched on demand.
          if (PreferenceManager.Instance.UsePagedModelListing || !WebClientManager.Instance.IsEnabled)
          {
            _refreshManager.RefreshProjectsOnly(true);
          }
          else
          {
            _refreshManager.RefreshModels(true);
          }
          break;
        case (EDataViewMode.Guides):
          if (PreferenceManager.Instance.UsePagedModelListing || !WebClientManager.Instance.IsEnabled)
          {
            _refreshManager.RefreshProjectsOnly(true);
          }
          else
          {
            _refreshManager.RefreshGuides(true);
          }
          break;
        case (EDataViewMode.Panoramics):
          if (PreferenceManager.Instance.UsePagedModelListing || !WebClientManager.Instance.IsEnabled)
          {
            _refreshManager.RefreshProjectsOnly(true);
          }
          else
          {
            _refreshManager.RefreshPanoramics(true);
          }
          break;
        // Remaining modes such as Loaded, Recent, Points and Posed start no refresh here.
        case EDataViewMode.Caldedor:
          _refreshManager.RefreshCaldedor(true);
          break;
      }
    }

    private void OnRefreshComplete()
    {
      if (RefreshCompleteAction != null)
      {
        RefreshCompleteAction();
      }
    }

    private void OnRefreshError(string errorTitle, string errorMessage, bool setOnClose)
    {
      if (OnRefreshErrorAction != null)
      {
        OnRefreshErrorAction(errorTitle, errorMessage, setOnClose);
      }
    }
  }
}
