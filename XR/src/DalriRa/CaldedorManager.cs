/*
 * Connects the app to the Caldedor service by opening a ClientSession, fetching the project list,
 * opening a project and collecting its tag lists and tags, and it reports progress and errors
 * through panel view models. Public entry points call InitializeCaldedorManager first. That call
 * builds the session and the main-thread dispatchers that later steps rely on. The service answers
 * through the ProjectCallbacks methods and through onTagListsFetched and onTagsFetched, which set
 * or clear status flags and send UI work through MainThreadDispatcher. Coroutines such as
 * RefreshProjects and GetCaldedorTags poll those flags each frame, so the callbacks become
 * sequential steps.
 */
using XR.General;
using XR.External;

using System;
using System.Collections;
using System.Collections.Generic;

using Caldedor.Data;
using Caldedor.Network;
using Caldedor.Viewer;
using Caldedor.Viewer.Project;
using Caldedor.Viewer.Scene;
using System.Linq;

using UnityEngine;

namespace DalriRa
{
    public class CaldedorManager : MonoBehaviour, ProjectCallbacks
    {
        #region Variables//

        /// <summary>
        /// Its native pointers are released before this class's own in ReleaseCaldedor, and
        /// GetCaldedorTags looks up workzone node data through it.
        /// </summary>
        [SerializeField] private CaldedorInteractionManager _caldedorInteractionManager;
        /// <summary>
        /// GetCaldedorTags asks it for one material per tag group.
        /// </summary>
        [SerializeField] private CaldedorMaterialManager _materialManager;

        /// <summary>
        /// Every CADFile built by GetCaldedorProjects gets this same preview sprite.
        /// </summary>
        [SerializeField] private Sprite _caldedorImage;

        [SerializeField] private MessagePanelViewModel _messagePanelVM;
        [SerializeField] private ProgressPanelViewModel _progressPanelVM;
        [SerializeField] private ErrorPanelViewModel _errorPanelVM;

        /// <summary>
        /// These singletons are captured on first initialisation and stay null until
        /// InitializeCaldedorManager has run.
        /// </summary>
        private InteractionMenuLayoutManager _interactionLayoutManager;
        private LicensingManager _licensingManager;

        /// <summary>
        /// Each Initialize replaces this with an empty list, and onProjectsFetched replaces it with
        /// the service's list.
        /// </summary>
        private List<Project> _projects;

        //-- Status Handlers --//
        private bool _isInitialised = false;
        /// <summary>
        /// True from FetchProjects until the main-thread success or error handler runs.
        /// RefreshCaldedorProjects and OpenProject check it so they do not start a second fetch.
        /// </summary>
        private bool _refreshingProjects = false;
        /// <summary>
        /// Set by the first successful fetch and never cleared here, so it stays true across later
        /// failed refreshes.
        /// </summary>
        private bool _projectsFetched = false;

        /// <summary>
        /// Holds a project ID requested before the list was ready. onProjectsFetched opens it once
        /// the list arrives and then clears it.
        /// </summary>
        private string _automatedProjectOpenID;
        /// <summary>
        /// Cleared when a fetch starts and set by the main-thread error handler.
        /// </summary>
        public bool CaldedorError { get; private set; }

        //-- Caldedor Access --//
        private ClientSession _clientSession;
        /// <summary>
        /// Every FetchProjects call recreates this, so calls made after a refresh go through the
        /// newest handler.
        /// </summary>
        private ProjectHandler _projectHandler;

        /// <summary>
        /// Built once per Initialize. The service callbacks hand these to MainThreadDispatcher so
        /// panel changes run on the main thread.
        /// </summary>
        private MainThreadDispatcher.Function _projectsFetchedDispatcher;
        private MainThreadDispatcher.Function _errorReceivedDispatcher;
        private MainThreadDispatcher.Function _caldedorBlockingPanelDispatcher;

        //-- Project/Scene Info --//
        private bool _caldedorProjectOpen = false;
        /// <summary>
        /// Empty when no project is open. GetCaldedorTags requests tags for this ID.
        /// </summary>
        private string _openedCaldedorProjectID = string.Empty;

        /// <summary>
        /// Wait flag for GetCaldedorTags, cleared by onTagListsFetched or onError.
        /// _tagsListingFetched tells a success apart from a failure.
        /// </summary>
        private bool _fetchingTagsListing = false;
        private bool _tagsListingFetched = false;
        private List<TagList> _tagsListings;

        /// <summary>
        /// Wait flag for a single tag-list request, cleared by onTagsFetched or onError. After an
        /// error _tagsGroup stays null.
        /// </summary>
        private bool _fetchingTagsGroup = false;
        private List<Caldedor.Viewer.Scene.Tag> _tagsGroup;

        /// <summary>
        /// The first ReleaseCaldedorPointers call sets this, and later calls then do nothing.
        /// </summary>
        private bool _caldedorReleased = false;

        //-- Automation --//
        public static CaldedorManager Instance { get; private set; }


        //-- Caldedor URL --//
        private string _caldedorURL = "https://aec.caldedor.com";

        /// <summary>
        /// onProjectOpened invokes this directly, not through the dispatcher.
        /// </summary>
        public Action<Workzone> ProjectOpenedAction;
        /// <summary>
        /// The main-thread error handler invokes this with the error text.
        /// </summary>
        public Action<string> ProjectErrorAction;

        #region Properties //

        public bool IsInitialised => _isInitialised;
        public bool RefreshingProjects => _refreshingProjects;
        public ClientSession ClientSession => _clientSession;

        /// <summary>
        /// False both before any fetch and when the fetch returned an empty list. Use
        /// CaldedorProjectsFetched to tell these apart.
        /// </summary>
        public bool CaldedorProjectsFound => _projects != null && _projects.Count > 0;
        public bool CaldedorProjectsFetched => _projectsFetched;

        public bool CaldedorProjectOpen => _caldedorProjectOpen;

        public string OpenCaldedorProjectID => _openedCaldedorProjectID;

        #endregion Properties //

        #endregion Variables//

        #region Public Methods//

        //-- GENERAL --//

        public void InitializeCaldedorManager()
        {
            // The error handler clears _isInitialised, so the first call after an error builds a
            // fresh ClientSession and an empty project list.
            if (_isInitialised == false)
            {
                _messagePanelVM.SetCloseAction(null);

                _messagePanelVM.ShowMessage("Caldedor", "Check Web Browser Input Requirements");

                // A non-empty URL from preferences replaces the default before Initialize creates
                // the session.
                string caldedorURL = PreferenceManager.Instance.CaldedorURL;

                if (!string.IsNullOrEmpty(caldedorURL))
                {
                    _caldedorURL = caldedorURL;
                }
                _interactionLayoutManager = InteractionMenuLayoutManager.Instance;
                _licensingManager = XR.General.BaseLicensingManager.Instance;

                Initialize();
            }
        }

        public IEnumerator GetCaldedorLicense()
        {
            InitializeCaldedorManager();

            // Waits for the licensing manager's check to finish before reading its result.
            yield return _licensingManager.GetCaldedorLicense();

            if (!_licensingManager.IsCaldedorLicense)
            {
                // On failure the error is shown and then cleared, so a later check does not start
                // with it.
                _interactionLayoutManager.ErrorVM.ShowError("Caldedor License Check", _licensingManager.Error, true);
                _licensingManager.ClearError();
            }
        }

        //--PROJECTS --//

        public IEnumerator RefreshProjects()
        {
            InitializeCaldedorManager();

            RefreshCaldedorProjects();

            // Polls once per frame until the success or error handler clears the flag; both
            // handlers run through MainThreadDispatcher.
            while (RefreshingProjects)
            {
                yield return null;
            }
        }

        public void RefreshCaldedorProjects()
        {
            // A fetch already in flight is left to finish, and its result also serves this caller.
            if (_refreshingProjects)
            {
                return;
            }

            InitializeCaldedorManager();

            // InitializeCaldedorManager does not set _refreshingProjects, so this check repeats the
            // guard above.
            if (!_refreshingProjects)
            {
                FetchProjects();
            }
        }

        /// <summary>
        /// Returns null rather than an empty array when no projects are held, for example before
        /// the first fetch or after a fetch that found none.
        /// </summary>
        public CADFile[] GetCaldedorProjects()
        {
            if (_projects != null && _projects.Count > 0)
            {
                CADFile[] caldedorProjects = new CADFile[_projects.Count];

                for (int i = 0; i < _projects.Count; i++)
                {
                    CADFile newCaldedorProject = new CADFile();
                    // The projects are told apart by CaldedorId, not Id. All of them share
                    // Guid.Empty and a one-byte placeholder image.
                    newCaldedorProject.Id = Guid.Empty;
                    // Every entry gets the same axis-rotation hint of 90,0,0.
                    newCaldedorProject.RendererRecommendations = new RendererRecommendation[]
                    {
                        new RendererRecommendation
                        {
                            Name = "Axis Rotation",
                            Value = "90,0,0"
                        }
                    };

                    newCaldedorProject.Name = _projects[i].name;
                    // Each call stamps the current local time.
                    newCaldedorProject.ModifiedDate = System.DateTime.Now;
                    newCaldedorProject.CaldedorId = _projects[i].id;
                    newCaldedorProject.Image = new byte[1];
                    newCaldedorProject.ImageSprite = _caldedorImage;

                    caldedorProjects[i] = newCaldedorProject;
                }

                return caldedorProjects;
            }

            return null;
        }

        public void OpenProject(string projectID)
        {
            // The ID is stored first, so GetCaldedorTags sees the requested ID even while the open
            // is deferred.
            _openedCaldedorProjectID = projectID;

            InitializeCaldedorManager();

            if (_projectHandler == null)
            {
                _projectHandler = new ProjectHandler(this, ref _clientSession);
            }

            // If the project list is not ready, the ID is kept for onProjectsFetched to open.
            // Otherwise any older pending ID is dropped so it cannot reopen later.
            if (!_isInitialised || !_projectsFetched || _refreshingProjects)
            {
                _automatedProjectOpenID = projectID;
            }
            else
            {
                _automatedProjectOpenID = null;
            }

            // If a fetch is already running, RefreshCaldedorProjects returns at once and that
            // fetch's callback opens the pending ID. An ID missing from the fetched list opens
            // nothing.
            if (!_projectsFetched || _refreshingProjects)
            {
                RefreshCaldedorProjects();
            }
            else
            {
                // With the list ready, the request goes straight to the service, and
                // onProjectOpened or onError reports the result.
                _projectHandler.openProject(projectID);
            }
        }

        public IEnumerator GetCaldedorTags(Action<List<CaldedorTagGroup>> callback)
        {
            // Without a handler the coroutine ends without invoking the callback.
            if (_projectHandler == null)
            {
                yield break;
            }

            // Results are cleared first, so a failed request leaves _tagsListingFetched false, and
            // the check below turns that into a null callback.
            _tagsListings = null;
            _tagsListingFetched = false;
            _fetchingTagsListing = true;
            _projectHandler.fetchTagLists(_openedCaldedorProjectID);

            while (_fetchingTagsListing)
            {
                yield return null;
            }

            if (!_tagsListingFetched)
            {
                callback?.Invoke(null);
                yield break;
            }

            if (_tagsListings != null && _tagsListings.Count > 1)
            {
                // Lists are ordered by name, so lists named B, A, C come back as groups A, B, C.
                _tagsListings.Sort((TagList x, TagList y) =>
                {
                    return x.name.CompareTo(y.name);
                });
            }
            
            List<CaldedorTagGroup> tagGroups = new List<CaldedorTagGroup>(_tagsListings.Count);

            List<CaldedorTag> caldedorTags = null;
            foreach (TagList listing in _tagsListings)
            {
                CaldedorTagGroup newTagGroup = new CaldedorTagGroup(listing);

                // The group's material is created before its tags are requested.
                // CreateTagGroupMaterial ignores a list ID that already has one.
                _materialManager.CreateTagGroupMaterial(newTagGroup);

                // Only one tag request runs at a time: the flag is set, the request is sent, and
                // the loop below waits for onTagsFetched or onError before moving to the next
                // list.
                _fetchingTagsGroup = true;
                _projectHandler.fetchTags(_openedCaldedorProjectID, listing.id);

                string nodeID = newTagGroup.WorkzoneID;

                WorkzoneNodeData nodeData;
                // The group is subscribed to its workzone's visibility changes and given the
                // current state. With no matching node this step is skipped.
                _caldedorInteractionManager.GetWorkzoneNodeDataByID(ref nodeID, out nodeData);

                if (nodeData != null)
                {
                    nodeData.OnWorkzoneVisibilityStateChanged += newTagGroup.WorkzoneVisibilityStateChanged;
                    newTagGroup.WorkzoneVisibilityStateChanged(nodeData.VisibilityState);
                }

                while (_fetchingTagsGroup)
                {
                    yield return null;
                }

                // A NotFound error leaves _tagsGroup null, so the group is still added but has no
                // tags.
                if (_tagsGroup != null)
                {
                    if (_tagsGroup.Count > 1)
                    {
                        // Tags within a group are ordered by dataId.
                        _tagsGroup.Sort((Caldedor.Viewer.Scene.Tag x, Caldedor.Viewer.Scene.Tag y) => { return x.dataId.CompareTo(y.dataId); });
                    }

                    caldedorTags = new List<CaldedorTag>(_tagsGroup.Count);
                    foreach (Caldedor.Viewer.Scene.Tag tag in _tagsGroup)
                    {
                        caldedorTags.Add(new CaldedorTag(tag, newTagGroup));
                    }

                    newTagGroup.SetTags(caldedorTags);
                }

                tagGroups.Add(newTagGroup);

                // Reset here so the next list cannot pick up this list's result.
                _tagsGroup = null;
            }

            _tagsListings = null;

            // The callback is held back until CaldedorHelpers reports that no user requests are in
            // progress.
            while (CaldedorHelpers.IsRequestingCaldedorUsers)
            {
                yield return null;
            }

            callback?.Invoke(tagGroups);
        }

        public void CloseProject()
        {
            // Resets the open-project state and hides the blocking panel through the dispatcher,
            // reversing onProjectOpened.
            _caldedorProjectOpen = false;

            _openedCaldedorProjectID = String.Empty;

            MainThreadDispatcher.Instance.Call(_caldedorBlockingPanelDispatcher, false);
        }

        #endregion Public Methods//

        #region Private Methods//

        // Initialisation
        private void Initialize()
        {
            if (Instance == null)
            {
                // Whichever manager reaches this point or Awake first becomes Instance; an
                // existing Instance is never replaced.
                Instance = this;
            }

            // Any earlier project list is discarded, so CaldedorProjectsFound stays false until
            // the next fetch returns.
            _projects = new List<Project>();

            _projectsFetchedDispatcher = new MainThreadDispatcher.Function(ProjectsFetchedEventHandler);
            _errorReceivedDispatcher = new MainThreadDispatcher.Function(ErrorReveivedEventHandler);
            _caldedorBlockingPanelDispatcher = new MainThreadDispatcher.Function(CaldedorBlockingPanelEventHandler);

            // The session uses the URL chosen in InitializeCaldedorManager.
            _clientSession = new ClientSession(_caldedorURL);
            
            _isInitialised = true;
        }

        private void SetProjectHandler()
        {
            _projectHandler = new ProjectHandler(this, ref _clientSession);
        }

        //-- Project Fetching --//
        private void FetchProjects()
        {
            // Error state is cleared and the refresh flag set before the request goes out, so a
            // callback during the request sees the new state.
            CaldedorError = false;
            _refreshingProjects = true;

            SetProjectHandler();

            _projectHandler.fetchProjects();

            // Progress starts at 0 here, and the success or error handler sets it to 1.
            SetProgressPanelMessage(0, "Fetching Caldedor Projects");
        }

        private void AutomatedOpenProject(string projectID)
        {
            // The ID is opened only if the fetched list contains it; otherwise the request is
            // dropped without notice.
            for (int i = 0; i < _projects.Count; i++)
            {
                if (_projects[i].id == projectID)
                {
                    _projectHandler.openProject(projectID);
                    break;
                }
            }
        }

        #region Event Handlers
        // Event Handlers //

        // Project Fetch & Error Event Handlers //

        //#MainThread
        private void ProjectsFetchedEventHandler(object val)
        {
            // Runs on the main thread through _projectsFetchedDispatcher and closes the
            // browser-input message shown during initialisation.
            if (_messagePanelVM != null)
            {
                _messagePanelVM.Close();
            }

            SetProgressPanelMessage(1);

            // The flag is cleared here rather than in onProjectsFetched, so RefreshProjects keeps
            // waiting until the panels have been updated.
            _projectsFetched = true;
            _refreshingProjects = false;
        }

        private void ErrorReveivedEventHandler(object val)
        {
            // Clearing _isInitialised makes the next public call rebuild the session.
            _isInitialised = false;

            // The value is the error description passed by onError.
            string errorVal = (string)val;

            if (ProjectErrorAction != null)
            {
                ProjectErrorAction(errorVal);
            }

            if (_messagePanelVM != null)
            {
                _messagePanelVM.Close();
            }

            SetProgressPanelMessage(1);
            SetErrorPanelMessage(errorVal);
            _refreshingProjects = false;
            CaldedorError = true;
        }

        /// <summary>
        /// Called from the service with the tag lists. It sets the flags that end the waiting loops
        /// in GetCaldedorTags.
        /// </summary>
        public void onTagListsFetched(List<TagList> tag_lists)
        {
            _tagsListings = tag_lists;
            _tagsListingFetched = true;
            _fetchingTagsListing = false;
        }

        /// <summary>
        /// Called from the service with one list's tags. Clearing the flag lets GetCaldedorTags
        /// move to the next list.
        /// </summary>
        public void onTagsFetched(List<Caldedor.Viewer.Scene.Tag> tags)
        {
            _tagsGroup = tags;
            _fetchingTagsGroup = false;
        }

        private void CaldedorBlockingPanelEventHandler(object val)
        {
            if(_interactionLayoutManager != null && _interactionLayoutManager.ComponentVM != null)
            {
                // The value is the bool given to the dispatcher: true after a project opens, and
                // false on close or error.
                _interactionLayoutManager.ComponentVM.SetCaldedorProjectBlockingPanelState((bool)val);
            }
        }

        #endregion Event Handlers

        #region UI
        // - UI - //

        private void SetProgressPanelMessage(float value, string message = "")
        {
            // The panel is optional; without it the update is skipped.
            if (_progressPanelVM != null)
            {
                _progressPanelVM.SetMessage(message);
                _progressPanelVM.SetProgress(value, true);
            }
        }

        private void SetErrorPanelMessage(string message)
        {
            if (_errorPanelVM != null)
            {
                _errorPanelVM.ShowError("Caldedor", message, true);
            }
        }

        #endregion UI

        #region ProjectCallbacks Callbacks
        // - ProjectCallbacks - //

        public void onProjectsFetched(List<Project> projects)
        {
            // The list is taken as given, and its count drives CaldedorProjectsFound and
            // GetCaldedorProjects.
            _projects = projects;

            projects.ForEach((Project project) =>
            {
                Debug.LogWarningFormat("Project = {0}, id = {1}", project.name, project.id);
            });

            // Flags and panels are updated later on the main thread, while the pending open below
            // runs at once inside this callback.
            MainThreadDispatcher.Instance.Call(_projectsFetchedDispatcher, null);

            if (!string.IsNullOrEmpty(_automatedProjectOpenID))
            {
                AutomatedOpenProject(_automatedProjectOpenID);
                _automatedProjectOpenID = null;
            }
        }


        public void onProjectOpened(Workzone workzone)
        {
            if (ProjectOpenedAction != null)
            {
                // Subscribers receive the workzone before the open flag is set and the blocking
                // panel is shown.
                ProjectOpenedAction(workzone);
            }

            _caldedorProjectOpen = true;

            MainThreadDispatcher.Instance.Call(_caldedorBlockingPanelDispatcher, true);
        }

        public void onError(Caldedor.Viewer.Error error_type, string error_description)
        {
            Debug.LogErrorFormat("Caldedor Project Error : {0}", error_description);

            // don't show blocking error if fetching tag list
            if (error_type == Caldedor.Viewer.Error.NotFound)
            {
                if (_fetchingTagsListing)
                {
                    _fetchingTagsListing = false;
                }
                else if (_fetchingTagsGroup)
                {
                    _fetchingTagsGroup = false;
                }
            }
            else
            {
                // Any other error shows the error panel and closes the project. It also ends both
                // tag waits so GetCaldedorTags can finish.
                MainThreadDispatcher.Instance.Call(_errorReceivedDispatcher, error_description);

                _fetchingTagsListing = false;
                _fetchingTagsGroup = false;

                _caldedorProjectOpen = false;
                _openedCaldedorProjectID = string.Empty;
                MainThreadDispatcher.Instance.Call(_caldedorBlockingPanelDispatcher, false);
            }
        }

        #endregion ProjectCallbacks Callbacks

        /// <summary>
        /// Releases the native handles at most once. _caldedorReleased guards against the OnDestroy
        /// and OnApplicationQuit calls both running it.
        /// </summary>
        public void ReleaseCaldedorPointers()
        {
            if (_caldedorReleased)
            {
                return;
            }

            _caldedorReleased = true;

            if (_projectHandler != null)
            {
                _projectHandler.ReleasePointer();
            }

            if (_clientSession != null)
            {
                _clientSession.ReleasePointer();
            }
        }

        private void ReleaseCaldedor()
        {
            // The interaction manager's pointers are released before this class's session and
            // handler.
            if (!_caldedorReleased)
            {
                if (_caldedorInteractionManager != null)
                {
                    _caldedorInteractionManager.ReleaseCaldedorPointers();
                }

                ReleaseCaldedorPointers();
            }
        }

        #endregion Private Methods//

        #region MonoBehaviour Methods//

        private void Awake()
        {            
            // Only the first instance registers itself; a later one leaves Instance pointing to
            // the first.
            if (Instance == null)
            {
                Instance = this;
            }            
        }
        private void OnDestroy()
        {
            ReleaseCaldedor();
        }

        private void OnApplicationQuit()
        {
            ReleaseCaldedor();
        }
        #endregion
    }
}
