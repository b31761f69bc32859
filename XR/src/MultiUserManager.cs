/*
 * Runs a collaborative multi-user session in a Unity scene: it waits for the server connection and
 * the first presenter state, loads CAD models and their experiences, and tears the session down on
 * exit. Model requests go through RequestFileLoad, which checks the licence and sends
 * LoadServerRpc calls. The public LoadModel and LoadExperience coroutines clear the old assembly,
 * download the new one through BaseLoadManager, place it, then run InitialiseExperience to load
 * additive scenes and menus. Shared flags such as _isInitialising, _isLoading,
 * _initialModelRefreshComplete and _hasInitialisedExperience let these coroutines wait on one
 * another. The presenter role decides which menu shows and whether selection, hide/show and
 * tooltips act locally or only mirror networked events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using SELVOTIA;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR;
using XR.External;
using XR.General;
using XR.CADModel;
using XR.RoomTransition;
using XR.MetaData;
using XR.CADLoad;
using XR.Animation;
using Solrelia.SwapMaterial;
using Tallafen.ProductionLayout;
using XR.Visualize;
using XR.ModelSelect;
using Solrelia.InteractionMenu;
using Comments;
using XRServer;
using Solrelia.BootFiles;
using Solrelia.Minimap;

/// <summary>
/// Guarantees the AudioSource that Awake fetches with GetComponent, which PresenterStateChanged
/// uses to play the presenter sounds.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class MultiUserManager : MonoBehaviour
{
    /// <summary>
    /// Result object that the ObtainCommentedModel background worker stores in e.Result, carrying
    /// the commented model id and experience name back to AutoLoadOrSelect.
    /// </summary>
    private class SessionFileData
    {
        public Guid modelId;
        public string experienceName;
    }
    private readonly Dictionary<Guid, CADFile> _models = new Dictionary<Guid, CADFile>();
    private readonly Dictionary<Guid, CADFile> _outputModels = new Dictionary<Guid, CADFile>();

    /// <summary>
    /// Parent that the loaded root mesh node is reparented under in MonitorCADFileLoad;
    /// FinaliseModelLoad sets its localRotation to the assembly's axis rotation.
    /// </summary>
    [SerializeField]
    private Transform modelContainer = null;
    /// <summary>
    /// Model view model used to reset transform, rotation and scale, and to either ShowModel or
    /// SetModel depending on who started the load.
    /// </summary>
    [SerializeField]
    private CADModelViewModel modelVM = null;

    [SerializeField]
    [Tooltip("The CAD view model.")]
    private CADViewModel cadVM = null;

    // the comments manager for alerting when a model is being commented on...
    [SerializeField]
    private CommentsManager commentsManager = null;
    /// <summary>
    /// Closed when model selection is shown, and opened by ShowMetaData with a request for the
    /// item's data.
    /// </summary>
    [SerializeField]
    [Tooltip("The View Model for the Meta-data panel.")]
    private MetaDataManager dataPanelManager = null;
    /// <summary>
    /// Not serialized: Awake takes it from ApplicationManager.PointerTooltip, and only the active
    /// host shows or hides it.
    /// </summary>
    private TooltipViewModel laserTooltipVM = null;
    [SerializeField]
    private TransitionManager transitionManager = null;
    /// <summary>
    /// Reset at the start of every LoadModel, given the new instance map in FinaliseModelLoad, and
    /// driven by both local gestures and networked hide/show callbacks.
    /// </summary>
    [Tooltip("Hide Show Manager")]
    [SerializeField]
    private HideShowManager _hideShowManager = null;
    public HideShowManager GetComponentManager { get { return _hideShowManager; } }

    /// <summary>
    /// presenterClip plays when this user becomes presenter and presenterChangedClip when they stop
    /// being presenter; PresenterStateChanged plays neither on the first state received.
    /// </summary>
    [Header("Sounds")]
    [SerializeField]
    private AudioClip presenterClip = null;
    [SerializeField]
    private AudioClip presenterChangedClip = null;

    [Header("Pointer Pin")]
    [SerializeField]
    private GameObject pointerPin = null;
    [SerializeField]
    private Material pointerPinMaterial = null;

    /// <summary>
    /// Optional panel: Start calls Initialise and OnDestroy calls DestroyPanel only when it is
    /// assigned.
    /// </summary>
    [Header("Multi User Management Panel")]
    [SerializeField]
    private MultiUserManagementPanel _multiUserManagementPanel;

    private SelectModelViewModel selectModelVM = null;
    private IProgressIndicator progressPanelVM = null;
    private ErrorPanelViewModel errorPanelVM = null;
    /// <summary>
    /// Starts true and is cleared only at the end of MonitorStart, once the connection is up and a
    /// presenter state has arrived; LoadModel, AutoLoadOrSelect and ShowMenuWhenReady wait on it.
    /// </summary>
    private bool _isInitialising = true;
    private AudioSource _audioSource;
    /// <summary>
    /// True until the first PresenterStateChanged call finishes; it mutes the presenter sounds on
    /// that call, and MonitorStart uses it to detect that no presenter state arrived in time.
    /// </summary>
    private bool _firstPresenterChange = true;
    private GazeManagerDesktop _gazeManager;
    private LoadModelSelection _modelSelection = null;
    private SaveSessionViewModel saveSessionVM = null;
    private NetworkedActionManager _networkedBehaviour = null;
    private bool _isFirstModelRequest = true;
    /// <summary>
    /// Name of the additive experience scene currently loaded, so InitialiseExperience can unload
    /// it before starting the next experience.
    /// </summary>
    private string _loadedScene = null;
    /// <summary>
    /// When set, the next SaveSession skips the saved-session lookup and goes straight to the save
    /// prompt; SaveSession clears it again, so it affects one save only.
    /// </summary>
    private bool _forceSaveSession = false;
    private bool _isPresenter = false;
    /// <summary>
    /// True when this client asked for the load. It decides where the licence check runs
    /// (RequestFileLoad versus InitialiseExperience), whether the model rotation is reset, and
    /// ShowModel versus SetModel; InitialiseExperience clears it after an experience starts.
    /// </summary>
    private bool _isOriginatorOfLoad = false;
    /// <summary>
    /// Set by LoadModel after any previous load has been cancelled; cleared by MonitorCADFileLoad's
    /// finally block or by MonitorModelLoad when the file cannot be found, and
    /// LoadExperienceWhenReady waits on it.
    /// </summary>
    private bool _isLoading = false;
    private bool _isProcessing = false;
    private bool _isExiting = false;
    /// <summary>
    /// Set by CheckToSaveSession when the lookup worker ends; SaveSession polls it once per frame.
    /// </summary>
    private bool _hasWorkerCompleted = false;
    private bool _isSessionSaved = false;
    /// <summary>
    /// Starts true and is cleared after server errors, a failed licence check or an autosave;
    /// ExitWhenDisconnected offers the save prompt only while it is true.
    /// </summary>
    private bool _canSaveSession = true;
    /// <summary>
    /// Handshake between RequestFileLoad, which clears it and waits, and InitialiseExperience or
    /// the cancelled branch of LoadExperienceWhenReady, which set it.
    /// </summary>
    private bool _hasInitialisedExperience = false;
    /// <summary>
    /// Records whether the gesture and show callbacks are attached, so SetHideShow and OnDestroy
    /// neither attach them twice nor detach them when absent.
    /// </summary>
    private bool _hasHideShowEvents = false;
    /// <summary>
    /// Chooses between the layout and the plain host interaction menu in ShowMultiUserHostMenu.
    /// </summary>
    private bool _isLayoutExperience = false;
    private SwapMaterialManager _swapMaterialManager = null;
    /// <summary>
    /// _performingInitialRefresh marks that the one-off model listing refresh has been started;
    /// _initialModelRefreshComplete marks that it ended, whether it succeeded or failed.
    /// </summary>
    private bool _performingInitialRefresh = false;
    private bool _initialModelRefreshComplete = false;
    /// <summary>
    /// Instance name to MeshNodeViewModel, filled by AssemblyManager.GetAllComponents after each
    /// load; the networked hide/show callbacks in Awake look components up here by name.
    /// </summary>
    private readonly Dictionary<string, MeshNodeViewModel> _instances = new Dictionary<string, MeshNodeViewModel>();
    public bool IsPresenter { get { return _isPresenter; } }
    /// <summary>
    /// Set only through TransmitClientPointer, which also raises TransmittingPointerAction.
    /// </summary>
    public bool IsTransmittingPointer { get; private set; }

    /// <summary>
    /// Raised with the new value on every TransmitClientPointer call; it is null-checked, so having
    /// no subscriber is allowed.
    /// </summary>
    public Action<bool> TransmittingPointerAction;
    /// <summary>
    /// Assigned in Awake, so the most recently awakened instance is the one returned.
    /// </summary>
    public static MultiUserManager Instance { get; private set; }

    public bool IsLoading { get { return _isLoading; } }

    /// <summary>
    /// _isExiting is set first so that a ClientDisconnected call during the disconnect does not
    /// show the lost-connection error. The voice client object is destroyed, the network client
    /// disconnects, and ExitWhenDisconnected handles saving and the scene change.
    /// </summary>
    public void ExitSession()
    {
        _isExiting = true;

        if (DissonanceClient.Instance != null && DissonanceClient.Instance.gameObject != null)
        {
            Destroy(DissonanceClient.Instance.gameObject);
        }

        BaseNetworkClientMain.Instance.Disconnect();

        StartCoroutine(ExitWhenDisconnected());
    }

    /// <summary>
    /// Only an unexpected drop (not exiting and not still connecting) shows the error, and it also
    /// turns off the save prompt for the coming exit.
    /// </summary>
    public void ClientDisconnected()
    {
        if (_isExiting == false && BaseNetworkClientMain.Instance.IsConnecting == false)
        {
            errorPanelVM.ShowError("Server Error", "Communication with the server has been lost.\nLeaving session.", true);
            _canSaveSession = false;
        }
    }

    /// <summary>
    /// Replaces the current model. Any cancellable load is cancelled and awaited first, so the
    /// Clear calls below do not run against a load still in progress. With additiveExperiences
    /// true, every experience listed in the file is later treated as additive by
    /// MonitorCADFileLoad.
    /// </summary>
    public IEnumerator LoadModel(Guid id, bool additiveExperiences)
    {
        PlayerManager.Instance.MouseLocked = true;

        if (BaseLoadManager.Instance.CanCancel)
        {
            BaseLoadManager.Instance.CancelLoad();

            if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.Log("LoadModel: cancelling loadManager...");
            }

            yield return new WaitUntil(() => BaseLoadManager.Instance.IsComplete);
        }

        _isLoading = true;

        if (PreferenceManager.Instance.IsVerboseDebug == true && AssemblyManager.Instance.Id != Guid.Empty)
        {
            Debug.Log("Clearing data for model: " + AssemblyManager.Instance.Name);
        }

        // The old root is taken out from under its parent before the managers clear it.
        GameObject assembly = AssemblyManager.Instance.Root;

        if (assembly != null)
        {
            assembly.transform.SetParent(null);
        }

        BaseLoadManager.Instance.Clear();
        AssemblyManager.Instance.Clear();
        AssemblyDictionary.Instance.Clear();
        _hideShowManager.Reset();

        // A frame passes on each side of the forced garbage collection before this waits for
        // session initialisation and hands over to MonitorModelLoad.
        yield return null;

        System.GC.Collect();

        yield return null;

        yield return new WaitWhile(() => _isInitialising);

        yield return StartCoroutine(MonitorModelLoad(id, additiveExperiences, null));
    }

    /// <summary>
    /// Same clearing sequence as the other overload, but it also resets the model view rotation and
    /// passes an explicit list of additive experience ids with the flag false, so only those ids
    /// are applied.
    /// </summary>
    public IEnumerator LoadModel(Guid id, List<Guid> additiveExperiences)
    {
        PlayerManager.Instance.MouseLocked = true;

        if (BaseLoadManager.Instance.CanCancel)
        {
            BaseLoadManager.Instance.CancelLoad();

            if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.Log("LoadModel: cancelling loadManager...");
            }

            yield return new WaitUntil(() => BaseLoadManager.Instance.IsComplete);
        }

        _isLoading = true;

        if (PreferenceManager.Instance.IsVerboseDebug == true && AssemblyManager.Instance.Id != Guid.Empty)
        {
            Debug.Log("Clearing data for model: " + AssemblyManager.Instance.Name);
        }

        GameObject assembly = AssemblyManager.Instance.Root;

        if (assembly != null)
        {
            assembly.transform.SetParent(null);
        }

        BaseLoadManager.Instance.Clear();
        AssemblyManager.Instance.Clear();
        AssemblyDictionary.Instance.Clear();
        _hideShowManager.Reset();

        yield return null;

        System.GC.Collect();

        yield return null;

        modelVM.transform.rotation = Quaternion.identity;

        yield return new WaitWhile(() => _isInitialising);

        yield return StartCoroutine(MonitorModelLoad(id, false, additiveExperiences));
    }

    /// <summary>
    /// Fetches the CADFile and starts its download. When paged listing is off, it first waits for
    /// the one-off listing refresh so the file is known.
    /// </summary>
    private IEnumerator MonitorModelLoad(Guid id, bool useAdditiveExperiences, List<Guid> additiveExperiences)
    {
        if (!PreferenceManager.Instance.UsePagedModelListing)
        {
            yield return MonitorInitialModelRefresh();
        }

        AcquireCADFileResult acquisitionResult = null;

        // GetCADFileAsyncCoroutine invokes the callback once its lookup task has completed, so
        // acquisitionResult is set before it is read below.
        yield return GetCADFileAsyncCoroutine(id, x => acquisitionResult = x);

        CADFile file = acquisitionResult.CADFile;

        if (file != null)
        {
            try
            {
                // The download coroutine is started but not yielded, so this coroutine carries on
                // at once; _isLoading stays true until MonitorCADFileLoad's finally block runs.
                StartCoroutine(MonitorCADFileLoad(file, useAdditiveExperiences, additiveExperiences));
            }
            catch (Exception ex)
            {
                progressPanelVM.SetProgress(1f, true);
                errorPanelVM.ShowError(file.Name, $"Failed to download file:\n{ex.Message}", true);

                if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
                {
                    selectModelVM.Show();
                }

                _isLoading = false;
            }
            finally
            {
                // The file becomes the current base file whether or not starting the download
                // threw.
                ApplicationManager.Instance.SetCurrentBaseCADFile(file);
            }
        }
        else
        {
            // A lookup error message is shown when present; otherwise a generic not-found error.
            // Either way _isLoading is cleared so waiting coroutines resume.
            if (!string.IsNullOrEmpty(acquisitionResult.Error))
            {
                errorPanelVM.ShowError("Failed to acquire File", acquisitionResult.Error, true);
            }
            else
            {
                errorPanelVM.ShowError("Unrecognised File ID", "The requested CAD model could not be found!", true);
            }

            _isLoading = false;
        }

        yield return null;
    }

    /// <summary>
    /// One-off model listing refresh shared by Start and MonitorModelLoad. The first caller
    /// subscribes to both callbacks and starts RefreshModels(false); later callers only wait on the
    /// completion flag, and only the caller that subscribed unsubscribes.
    /// </summary>
    private IEnumerator MonitorInitialModelRefresh()
    {
        // _performingInitialRefresh is never cleared, so once the refresh has ended both flags
        // stay true and every later call returns here at once.
        if (_performingInitialRefresh && _initialModelRefreshComplete)
        {
            yield break;
        }

        bool initialRefreshRequired = false;

        if (!_initialModelRefreshComplete && !_performingInitialRefresh)
        {
            initialRefreshRequired = true;
            _performingInitialRefresh = true;

            SelectableRefreshManager.Instance.OnRefreshCompleteAction += OnInitialRefreshComplete;
            SelectableRefreshManager.Instance.OnRefreshErrorAction += OnInitialRefreshFailed;
            SelectableRefreshManager.Instance.RefreshModels(false);
        }

        // Both the success and the error callbacks set the flag, so this loop ends even when the
        // refresh fails.
        while (!_initialModelRefreshComplete)
        {
            yield return null;
        }

        if (initialRefreshRequired)
        {
            SelectableRefreshManager.Instance.OnRefreshCompleteAction -= OnInitialRefreshComplete;
            SelectableRefreshManager.Instance.OnRefreshErrorAction -= OnInitialRefreshFailed;
        }
    }

    private void OnInitialRefreshComplete()
    {
        _initialModelRefreshComplete = true;
    }

    /// <summary>
    /// The error details are ignored: a failed refresh only marks completion, so loads are not
    /// blocked by it.
    /// </summary>
    private void OnInitialRefreshFailed(string errorTitle, string errorMessage, bool onErrorAction)
    {
        _initialModelRefreshComplete = true;
    }


    /// <summary>
    /// Layout, FactoryLayout and DesignReview fix the model origin; FinaliseModelLoad reads that
    /// flag and places the root at zero instead of centring it.
    /// </summary>
    public void LoadExperience(NetworkedActionManager tallafenBehaviour, ExperienceType tallafenType, Guid tallafenId, bool useLayoutHeightOffset = false)
    {
        ApplicationManager.Instance.SetFixedModelOrigin(tallafenType == ExperienceType.Layout ||
                                                        tallafenType == ExperienceType.FactoryLayout ||
                                                        tallafenType == ExperienceType.DesignReview);
        StartCoroutine(LoadExperienceWhenReady(tallafenBehaviour, tallafenType, tallafenId, useLayoutHeightOffset));
    }

    /// <summary>
    /// Makes the next SaveSession skip the server lookup and always show the save prompt.
    /// </summary>
    public void ForceSaveSession()
    {
        _forceSaveSession = true;
    }

    /// <summary>
    /// Stores the flag and tells any subscriber about the change.
    /// </summary>
    public void TransmitClientPointer(bool value)
    {
        IsTransmittingPointer = value;

        if (TransmittingPointerAction != null)
        {
            TransmittingPointerAction(value);
        }
    }

    public GameObject GetPointerPin()
    {
        return pointerPin;
    }

    public Material GetPointerPinMaterial()
    {
        return pointerPinMaterial;
    }

    /// <summary>
    /// When a production layout manager exists and the CommentsSaveLayout preference is on, the
    /// layout is saved as a new experience first and the session save starts from its completion
    /// callback. That save is not awaited, so this coroutine returns before it ends. Every path
    /// then turns off saving so exit does not prompt again.
    /// </summary>
    public IEnumerator AutoSaveCurrentSession()
    {
        if (ProductionLayoutManager.Instance)
        {
            if (PreferenceManager.Instance.CommentsSaveLayout)
            {
                ProductionLayoutManager.Instance.SaveAsNewExperience(() =>
                {
                    // on save complete
                    StartCoroutine(AutoSaveSession());

                }, false, true, null);
            }
            else
            {
                yield return AutoSaveSession();
            }
        }
        else
        {
            yield return AutoSaveSession();
        }

        _canSaveSession = false;
    }

    /// <summary>
    /// The close action is set before the error is shown, so it applies to this error panel.
    /// </summary>
    public void ShowErrorPanelMessage(string errorTitle, string errorMessage, bool canSaveSession, Action onCloseAction = null)
    {
        _canSaveSession = canSaveSession;
        errorPanelVM.SetCloseAction(onCloseAction);
        errorPanelVM.ShowError(errorTitle, errorMessage, true);
    }

    #region private methods

    /// <summary>
    /// The save prompt is offered only when saving is allowed and no error panel is showing. The
    /// base file and assembly are cleared, and up to five seconds are spent waiting for network
    /// shutdown. The finally block then resets the UI and loads the StartUp scene once the try part
    /// finishes or throws.
    /// </summary>
    private IEnumerator ExitWhenDisconnected()
    {
        try
        {
            if (_canSaveSession && !errorPanelVM.gameObject.activeInHierarchy)
            {
                yield return SaveSession();
            }
            else
            {
                yield return null;
            }

            // use the progress panel to show we are logging out...
            ApplicationManager.Instance.SetCurrentBaseCADFile(null);
            BaseLoadManager.Instance.Clear();
            AssemblyManager.Instance.Clear();

            if (!BaseNetworkClientMain.Instance.HasShutdown && !BaseNetworkClientMain.Instance.IsError)
            {
                progressPanelVM.ShowProgress("Closing session...", null, true);

                // waitFor grows by each frame's deltaTime, so after 2.5 s the bar reads 2.5 / 5 =
                // 0.5. The loop ends early once the client reports shutdown.
                for (float timeout = 5.0f, waitFor = 0.0f; waitFor < timeout && !BaseNetworkClientMain.Instance.HasShutdown; waitFor += Time.deltaTime)
                {
                    progressPanelVM.SetProgress(waitFor / timeout, true);
                    yield return null;
                }

                progressPanelVM.SetProgress(1.0f, true);
            }
        }
        finally
        {
            // Clean up remaining multi-user objects...
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.NoInteraction);
            BaseAnimationManager.Instance.ClearAnimationPanels();
            MenuRowMeasure.Instance.ResetRow(false);
            Destroy(commentsManager.gameObject);
            ApplicationManager.Instance.ShowMultiUserLobby = true;
            ApplicationManager.Instance.SetCurrentBaseCADFile(null);
            SceneManager.LoadScene("StartUp");
        }
    }

    /// <summary>
    /// Unless a save is forced, a BackgroundWorker checks whether a session with the current name
    /// is already saved on the server, and this coroutine polls its completion each frame. If none
    /// is found, or the save is forced, the user is asked; a yes runs the save on a second worker
    /// and waits while it is busy.
    /// </summary>
    private IEnumerator SaveSession()
    {
        _isSessionSaved = false;

        if (!_forceSaveSession)
        {
            var worker = new BackgroundWorker();
            worker.DoWork += IsSessionSaved;
            worker.RunWorkerCompleted += CheckToSaveSession;

            // Do the task asynchronously
            _hasWorkerCompleted = false;
            worker.RunWorkerAsync();

            do
            {
                yield return null;
            } while (!_hasWorkerCompleted);
            // Deregister event handlers
            worker.DoWork -= IsSessionSaved;
            worker.RunWorkerCompleted -= CheckToSaveSession;
        }
        else
        {
            _forceSaveSession = false;
        }

        if (!_isSessionSaved)
        {
            saveSessionVM.Show();
            yield return new WaitUntil(() => saveSessionVM.HasAnswer);

            if (saveSessionVM.IsSaved)
            {
                // do the save in the backrgound, in case it takes longer that you leaving....
                var worker = new BackgroundWorker();
                worker.DoWork += SaveSession;
                worker.RunWorkerAsync();

                yield return new WaitWhile(() => worker.IsBusy);

                // Deregister event handlers
                worker.DoWork -= SaveSession;
            }
        }
    }

    // This function is called when the background worker ends. Its signature is dictated by
    // RunWorkerCompletedEventHandler.
    private void CheckToSaveSession(object sender, RunWorkerCompletedEventArgs e)
    {
        // Only a boolean true counts as saved. A worker exception, false, or the error string that
        // IsSessionSaved may store all give false, so the user is prompted.
        _isSessionSaved = e.Error == null && e.Result is bool && (bool)e.Result;
        _hasWorkerCompleted = true;
    }

    // see if the worker has already been saved
    private void IsSessionSaved(object sender, DoWorkEventArgs e)
    {
        // Runs on the worker thread and blocks on the task. A session counts as saved when any
        // returned entry's name equals MultiUserGlobals.SessionName exactly.
        var result = Task.Run(() => WebClientManager.Instance.GetSavedSessionsAsync(true)).Result; // converted from normal call to eliminate deadlock
        var sessionDataArray = result.Item1;
        var errorMessage = result.Item2;

        // Defaults to false; the first matching name sets true and stops the search.
        e.Result = false;

        if (sessionDataArray != null && sessionDataArray.Length > 0)
        {
            foreach (var item in sessionDataArray)
            {
                if (item.name == MultiUserGlobals.SessionName)
                {
                    e.Result = true;
                    return;
                }
            }
        }
        else
        {
            // With no sessions returned and an error message present, the message itself becomes
            // the result, which CheckToSaveSession reads as not saved.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                e.Result = errorMessage;
            }
        }
    }

    /// <summary>
    /// Worker body that saves the session name, the current base file id and the experience name
    /// (or null). It reads CurrentBaseCADFile, so it must run before ExitWhenDisconnected sets that
    /// to null. A non-empty returned string is treated as a failure message and only logged.
    /// </summary>
    private void SaveSession(object sender, DoWorkEventArgs e)
    {
        var result = Task.Run(() =>
            WebClientManager.Instance.SaveSessionAsync(MultiUserGlobals.SessionName,
            ApplicationManager.Instance.CurrentBaseCADFile.Id,
            ExperienceData.Experience != null ? ExperienceData.Experience.Name : null)).Result;

        if (!string.IsNullOrEmpty(result))
        {
            Debug.LogWarning($"Failed to save session: {result}");
        }
    }

    /// <summary>
    /// Closing the model selection panel returns to the main menu.
    /// </summary>
    private void SelectModelViewClosed()
    {
        ApplicationManager.Instance.ShowMenu();
    }

    /// <summary>
    /// Unlocks the mouse for the UI and closes the metadata panel. Only the presenter may pick a
    /// model; a non-presenter leaves the session instead.
    /// </summary>
    private void ShowModelSelection()
    {
        PlayerManager.Instance.MouseLocked = false;

        dataPanelManager.Close();

        if (_isPresenter)
        {
            selectModelVM.Show();
        }
        else
        {
            ExitSession();
        }
    }

    /// <summary>
    /// Acts only on the first call or on a real role change. Gaining the role clears pointer pins,
    /// then either auto-loads a model (none loaded and nothing loading) or shows the host menu and
    /// activates the networked behaviour. Losing the role deactivates it and shows the client menu.
    /// </summary>
    private void PresenterStateChanged(bool isPresenter)
    {
        if (_firstPresenterChange || _isPresenter != isPresenter)
        {
            _isPresenter = isPresenter;

            if (isPresenter)
            {
                if (_firstPresenterChange == false)
                {
                    _audioSource.clip = presenterClip;
                    _audioSource.Play();
                }

                if (PointerPlacementBehaviour.Instance != null)
                {
                    PointerPlacementBehaviour.Instance.ClearPointerPins();
                }

                ApplicationManager.Instance.SetCommentsPartSelectMode(false);

                // An empty assembly id means no model is loaded yet.
                if (AssemblyManager.Instance.Id == Guid.Empty && !_isLoading)
                {
                    StartCoroutine(AutoLoadOrSelect());
                }
                else
                {
                    if (!_isLoading)
                    {
                        ApplicationManager.Instance.ShowMenu();

                        if (PreferenceManager.Instance.IsVerboseDebug == true)
                        {
                            Debug.Log("Menu: Showing Active Menu");
                        }

                        ShowMultiUserHostMenu();
                    }

                    // _networkedBehaviour stays null until LoadExperienceWhenReady assigns it,
                    // hence the check.
                    if (_networkedBehaviour != null)
                    {
                        _networkedBehaviour.SetActiveState(true);
                    }
                }
            }
            else
            {
                if (_firstPresenterChange == false)
                {
                    _audioSource.clip = presenterChangedClip;
                    _audioSource.Play();
                }

                ApplicationManager.Instance.SetCommentsPartSelectMode(false);

                if (_networkedBehaviour != null)
                {
                    _networkedBehaviour.SetActiveState(false);
                }

                // On the first state received, initialisation may still be running, so the menu is
                // deferred to ShowMenuWhenReady.
                if (!_firstPresenterChange)
                {
                    if (!_isLoading)
                    {
                        ApplicationManager.Instance.ShowMenu();

                        if (PreferenceManager.Instance.IsVerboseDebug == true)
                        {
                            Debug.Log("Menu: Showing inactive Menu");
                        }

                        ShowMultiUserClientMenu();
                    }
                }
                else
                {
                    StartCoroutine(ShowMenuWhenReady());
                }
            }
        }

        // Clearing this flag is what releases MonitorStart's wait for the first presenter state.
        if (_firstPresenterChange)
        {
            _firstPresenterChange = false;
        }
    }

    // called when model is selected from main menu
    private void LoadModel(CADFile file, Experience experience, bool enableGrab = true, Action<Transform> onCompleteAction = null)
    {
        ApplicationManager.Instance.SetCurrentBaseCADFile(file);
        _isOriginatorOfLoad = true;
        StartCoroutine(RequestFileLoad(file, experience, Guid.Empty));
    }

    // background workers to find out what the current file and experience being commented on...
    private void ObtainCommentedModel(object sender, DoWorkEventArgs e)
    {
        if (commentsManager.GetCommentedModel(out Guid modelId, out string experienceName))
        {
            e.Result = new SessionFileData { modelId = modelId, experienceName = experienceName };
        }
        else
        {
            e.Result = null;
        }
    }

    /// <summary>
    /// Waits for MonitorStart to finish before choosing the host or client menu from the current
    /// role.
    /// </summary>
    private IEnumerator ShowMenuWhenReady()
    {
        yield return new WaitWhile(() => _isInitialising);

        if (_isPresenter)
        {
            if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.Log("Menu: Showing active Menu (ready)");
            }

            ShowMultiUserHostMenu();
        }
        else
        {
            if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.Log("Menu: Showing inactive Menu (ready)");
            }
            ShowMultiUserClientMenu();
        }
    }

    /// <summary>
    /// Stores the networked behaviour, then, for any type other than None, waits for the listing
    /// refresh, any running model load and the local user behaviour. InitialiseExperience runs only
    /// when the load finished without error; otherwise the experience data is cleared and the flags
    /// are set so that waiters are released.
    /// </summary>
    private IEnumerator LoadExperienceWhenReady(NetworkedActionManager networkedBehaviour, ExperienceType tallafenType, Guid tallafenId, bool useLayoutHeightOffset = false)
    {
        _networkedBehaviour = networkedBehaviour;

        if (tallafenType != ExperienceType.None)
        {
            if (!_initialModelRefreshComplete)
            {
                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("LoadTallafen: Waiting for model files...");
                }

                yield return new WaitUntil(() => _initialModelRefreshComplete == true);

                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("LoadTallafen: ...model files set");
                }
            }
            else if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.Log("LoadTallafen: _initialModelRefreshComplete is true");
            }

            if (_isLoading)
            {
                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("LoadTallafen: Waiting for model to load...");
                }

                yield return new WaitWhile(() => _isLoading == true);

                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("LoadTallafen: ...model loaded");
                }
            }
            else if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.Log("LoadTallafen: model has loaded");
            }

            if (BaseNetworkClientMain.Instance.LocalUserBehaviour == null)
            {
                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("LoadTallafen: Waiting for LocalUserBehaviour...");
                }

                yield return new WaitWhile(() => BaseNetworkClientMain.Instance.LocalUserBehaviour == null);

                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("LoadTallafen: ...LocalUserBehaviour set");
                }
            }
            else if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.Log("LoadTallafen: LocalUserBehaviour is available");
            }
        }
        else if (PreferenceManager.Instance.IsVerboseDebug == true)
        {
            Debug.Log("LoadTallafen: tallafenType is None");
        }

        // A None type reaches here without waiting and, after a clean load, still runs
        // InitialiseExperience, which unloads any previous experience scene.
        if (BaseLoadManager.Instance.IsComplete && !BaseLoadManager.Instance.IsError)
        {
            if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.LogFormat("LoadTallafen: Calling InitialiseExperience({0},{1})", tallafenType, tallafenId);
            }

            yield return StartCoroutine(InitialiseExperience(tallafenType, tallafenId, useLayoutHeightOffset));
        }
        else
        {
            if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.LogFormat("LoadTallafen: Load cancelled");
            }

            // Setting _hasInitialisedExperience here also ends RequestFileLoad's wait when the
            // load was cancelled or failed.
            ExperienceData.ModelId = Guid.Empty;
            ExperienceData.Experience = null;
            ApplicationManager.Instance.IsEverythingLoaded = true;
            _hasInitialisedExperience = true;
        }
    }

    /// <summary>
    /// Picks the model to open when a presenter has none. MultiUserGlobals come first; when their
    /// model id is empty, the comments manager is asked on a background worker. The file is then
    /// fetched from the server, with forceAcquireFromServer set to true, and the experience is
    /// looked up by name. A known id shows the role menu and requests the load; otherwise model
    /// selection opens.
    /// </summary>
    private IEnumerator AutoLoadOrSelect()
    {
        var modelId = MultiUserGlobals.ModelId;
        var experienceName = MultiUserGlobals.Experience;

        // There's the possibility that we're joining a session where the model,
        // along with the experience that another player was viewing, was loaded asynchronously
        // prior to loading into this session. We want to automatically load in that model
        // and experience for this session
        if (modelId == Guid.Empty)
        {
            SessionFileData sessionFile = null;

            var worker = new BackgroundWorker();
            worker.DoWork += ObtainCommentedModel;
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs e)
            {
                sessionFile = (SessionFileData)e.Result;
            };
            worker.RunWorkerAsync();

            // The worker is polled every frame so the main thread keeps running while the comments
            // manager is queried.
            while (worker.IsBusy)
            {
                yield return null;
            }

            if (sessionFile != null)
            {
                modelId = sessionFile.modelId;
                experienceName = sessionFile.experienceName;
            }
        }

        yield return new WaitWhile(() => _isInitialising);

        AcquireCADFileResult acquisitionResult = null;

        yield return GetCADFileAsyncCoroutine(modelId, x => acquisitionResult = x, true);

        CADFile file = acquisitionResult.CADFile;
        Experience tallafen = null;

        if (file != null)
        {
            tallafen = file.GetExperienceByName(experienceName);
        }

        if (modelId != Guid.Empty)
        {
            if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
            {
                ShowMultiUserHostMenu();
            }
            else
            {
                ShowMultiUserClientMenu();
            }

            yield return StartCoroutine(RequestFileLoad(modelId, tallafen));
        }
        else
        {
            ShowModelSelection();
        }
    }

    /// <summary>
    /// With an experience, waits for the listing refresh and resolves the file so the experience
    /// type can be read from it. Without one, or when the file is not found, a null file is passed
    /// and the load goes ahead with only the model id.
    /// </summary>
    private IEnumerator RequestFileLoad(Guid modelId, Experience experience)
    {
        _isOriginatorOfLoad = true;

        if (experience != null)
        {
            yield return new WaitUntil(() => _initialModelRefreshComplete == true);

            AcquireCADFileResult acquisitionResult = null;

            yield return GetCADFileAsyncCoroutine(modelId, x => acquisitionResult = x);

            CADFile file = acquisitionResult.CADFile;

            if (file != null)
            {
                yield return StartCoroutine(RequestFileLoad(file, experience, modelId));
            }
            else
            {
                Debug.LogWarning("Failed to find model...");
                yield return StartCoroutine(RequestFileLoad(null, null, modelId));
            }
        }
        else
        {
            yield return StartCoroutine(RequestFileLoad(null, null, modelId));
        }
    }

    /// <summary>
    /// Derives the experience type and the additive experience ids, checks the licence when this
    /// client started the load, and sends two load RPCs. The first RPC is empty with type None; the
    /// coroutine waits until _hasInitialisedExperience is set again before it fills ExperienceData
    /// and sends the real one.
    /// </summary>
    private IEnumerator RequestFileLoad(CADFile file, Experience experience, Guid modelId)
    {
        // experience is now dtermined from chosen file...
        ExperienceType tallafenType = ExperienceType.Visualization;
        Experience tallafen = null;
        List<string> additiveExps = new List<string>();

        // Confirm whether there's an experience associated with this model...
        if (file != null && file.Experiences != null)
        {
            if (experience != null)
            {
                tallafen = experience;

                // Type is used, or Name when Type is empty. For example Type "" with Name
                // "Snapshots" gives Snapshots, and Type "ProductionLayout" gives Layout; anything
                // else leaves Visualization.
                switch (string.IsNullOrEmpty(tallafen.Type) ? tallafen.Name : tallafen.Type)
                {
                    case "Snapshot":
                    case "Snapshots":
                        tallafenType = ExperienceType.Snapshots;
                        break;

                    case "ProductionLayout":
                        tallafenType = ExperienceType.Layout;
                        break;

                    case "FactoryLayout":
                        tallafenType = ExperienceType.FactoryLayout;
                        break;

                    case "DesignReview":
                        tallafenType = ExperienceType.DesignReview;
                        break;

                    default:
                        Debug.LogWarning($"Unrecognised experience: {tallafenType}");
                        break;
                }
            }

            // Find if we are using giving additive experiences ok...
            if (experience == null)
            {
                if (file.Experiences.Length > 0)
                {
                    foreach (Experience additiveTallafen in file.Experiences)
                    {
                        switch (additiveTallafen.Type)
                        {
                            case "Animation":
                            case "PMI":
                                additiveExps.Add(additiveTallafen.Id.ToString());
                                break;
                        }
                    }

                    if (additiveExps.Count == 0)
                    {
                        additiveExps = null;
                    }
                }
            }

            // Find if we are using giving additive experiences ok...
            switch (tallafenType)
            {
                // Layout types arise only when an experience was given, so additiveExps is still
                // the initial list here and never null; MaterialConfiguration experiences are
                // added to it.
                case ExperienceType.FactoryLayout:
                case ExperienceType.Layout:
                case ExperienceType.DesignReview:
                    {
                        if (file.Experiences.Length > 0)
                        {
                            foreach (Experience additiveTallafen in file.Experiences)
                            {
                                if (additiveTallafen.Type == "MaterialConfiguration")
                                {
                                    additiveExps.Add(additiveTallafen.Id.ToString());
                                }
                            }
                        }
                    }
                    break;
            }
        }

        // The originator checks the licence before anything is sent to the server. Every type the
        // switch above can produce is covered, Visualization included. Other clients check in
        // InitialiseExperience instead.
        if (_isOriginatorOfLoad)
        {
            if (tallafenType == ExperienceType.Snapshots ||
                tallafenType == ExperienceType.Layout ||
                tallafenType == ExperienceType.FactoryLayout ||
                tallafenType == ExperienceType.DesignReview ||
                tallafenType == ExperienceType.Visualization)
            {
                EFeatureType featureType;

                switch (tallafenType)
                {
                    case ExperienceType.Snapshots:
                        featureType = EFeatureType.ProductBuild;
                        break;

                    case ExperienceType.Layout:
                        featureType = EFeatureType.ProductionLayout;
                        break;

                    case ExperienceType.FactoryLayout:
                        featureType = EFeatureType.FactoryLayout;
                        break;

                    case ExperienceType.DesignReview:
                        featureType = EFeatureType.DesignReview;
                        break;

                    case ExperienceType.Visualization:
                        featureType = EFeatureType.Visualization;
                        break;

                    default:
                        featureType = EFeatureType.ProductBuild;
                        break;
                }

                // Confirm we are licensed to use this experience...
                string licenseMessage = "Checking for License...";
                InteractionMenuManager.Instance.ProgressIndicatorInterface.ShowProgress(licenseMessage, null, false);
                InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(0f, false);

                yield return StartCoroutine(BaseLicensingManager.Instance.CheckFeatureLicense(featureType));

                if (!BaseLicensingManager.Instance.IsValid)
                {
                    // On failure the close action re-enables the selection menu and then restores
                    // ExitSession as the close action for later errors. The coroutine stops, so no
                    // load is sent.
                    errorPanelVM.SetCloseAction(() =>
                    {
                        selectModelVM.EnableMenu();
                        errorPanelVM.SetCloseAction(ExitSession);
                    });
                    errorPanelVM.ShowError("Experience License Check", BaseLicensingManager.Instance.Error, true);
                    BaseLicensingManager.Instance.ClearError();

                    // The progress indicator is closed only if it still shows the licence message,
                    // so any other progress shown meanwhile stays visible.
                    if (InteractionMenuManager.Instance.ProgressIndicatorInterface.Message == licenseMessage)
                    {
                        InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(1f, true);
                    }

                    yield break;
                }

                if (InteractionMenuManager.Instance.ProgressIndicatorInterface.Message == licenseMessage)
                {
                    InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(1f, true);
                }
            }
        }

        // The file's id overrides the id passed in; for example LoadModel passes Guid.Empty and
        // the file supplies the real id.
        if (file != null)
        {
            modelId = file.Id;
        }

        _hasInitialisedExperience = false;
        BaseNetworkClientMain.Instance.LocalUserBehaviour.LoadServerRpc(string.Empty,
                                                                        ExperienceType.None,
                                                                        string.Empty,
                                                                        false,
                                                                        null);

        yield return new WaitUntil(() => _hasInitialisedExperience);

        // The experience data sent below is filled only when an experience was chosen, with the
        // height offset taken from the selection menu; otherwise it is reset.
        if (tallafen != null)
        {
            ExperienceData.ModelId = modelId;
            ExperienceData.Experience = new Experience(tallafen);
            ExperienceData.HonourHeightOffset = selectModelVM.UseLayoutHeightOffset;
        }
        else
        {
            ExperienceData.ModelId = Guid.Empty;
            ExperienceData.Experience = null;
            ExperienceData.HonourHeightOffset = false;
        }

        // The experience id goes as a string, or as the empty Guid's string when there is none;
        // the additive ids are converted with ToNGOArray, or sent as null.
        BaseNetworkClientMain.Instance.LocalUserBehaviour.LoadServerRpc(modelId.ToString(),
                                                                        tallafenType,
                                                                        ExperienceData.Experience?.Id.ToString() ?? Guid.Empty.ToString(),
                                                                        ExperienceData.HonourHeightOffset,
                                                                        (additiveExps == null) ? null : NGOStringExtensions.ToNGOArray(additiveExps.ToArray()));
    }

    /// <summary>
    /// Sets up the experience after a model load. Any comment being viewed is stopped, and
    /// non-originators check the licence. The previous additive scene is unloaded and
    /// ExperienceData is rebuilt. Hide/show and the minimap are configured, the experience scene is
    /// loaded additively, and the role menu, everything-loaded flag and comments are set.
    /// _hasInitialisedExperience is set at the end.
    /// </summary>
    private IEnumerator InitialiseExperience(ExperienceType tallafenType, Guid tallafenId, bool useLayoutHeightOffset = false)
    {
        Comments.BaseCommentsManager.Instance?.CommentsViewModel?.StopViewingComment();

        _isLayoutExperience = false;

        if (!_isOriginatorOfLoad)
        {
            // Visualization is not in this list, so non-originators skip the licence check for it.
            if (tallafenType == ExperienceType.Snapshots ||
                tallafenType == ExperienceType.Layout ||
                tallafenType == ExperienceType.FactoryLayout ||
                tallafenType == ExperienceType.DesignReview)
            {
                EFeatureType featureType;

                switch (tallafenType)
                {
                    case ExperienceType.Snapshots:
                        featureType = EFeatureType.ProductBuild;
                        break;

                    case ExperienceType.Layout:
                        featureType = EFeatureType.ProductionLayout;
                        break;

                    case ExperienceType.FactoryLayout:
                        featureType = EFeatureType.FactoryLayout;
                        break;

                    case ExperienceType.DesignReview:
                        featureType = EFeatureType.DesignReview;
                        break;

                    case ExperienceType.Visualization:
                        featureType = EFeatureType.Visualization;
                        break;

                    default:
                        featureType = EFeatureType.ProductBuild;
                        break;
                }

                // Confirm we are licensed to use this experience...
                yield return StartCoroutine(BaseLicensingManager.Instance.CheckFeatureLicense(featureType));

                if (!BaseLicensingManager.Instance.IsValid)
                {
                    errorPanelVM.SetCloseAction(ExitSession);
                    errorPanelVM.ShowError("Experience License Check", BaseLicensingManager.Instance.Error, true);
                    BaseLicensingManager.Instance.ClearError();
                    // The flag is set even on failure so that anything waiting on it is released,
                    // and saving is turned off before the session exits.
                    _hasInitialisedExperience = true;
                    _canSaveSession = false;

                    yield break;
                }
            }
        }

        // The old scene is fully unloaded before a new one can be loaded, so the two experience
        // scenes never overlap.
        if (!string.IsNullOrEmpty(_loadedScene))
        {
            var asyncUnloadScene = SceneManager.UnloadSceneAsync(_loadedScene);

            yield return new WaitUntil(() => asyncUnloadScene.isDone);

            _loadedScene = string.Empty;
        }

        ExperienceData.ModelId = Guid.Empty;
        ExperienceData.Experience = null;

        // Only a real type with a non-empty id looks the experience up in the current base file.
        if (tallafenType != ExperienceType.None && tallafenId != Guid.Empty)
        {
            ExperienceData.ModelId = ApplicationManager.Instance.CurrentBaseCADFile.Id;
            ExperienceData.HonourHeightOffset = useLayoutHeightOffset;
            CADFile file = null;

            yield return GetCADFileAsyncCoroutine(ExperienceData.ModelId, x => file = x.CADFile);

            bool found = false;

            if (file.Experiences != null)
            {
                for (int i = 0; i < file.Experiences.Length; i++)
                {
                    if (file.Experiences[i].Id == tallafenId)
                    {
                        ExperienceData.Experience = new Experience(file.Experiences[i]);
                        found = true;
                        break;
                    }
                }
            }

            // When the file does not list the id, a placeholder with the requested id and type and
            // the File value "missingexp" is used, so ExperienceData.Experience is still set.
            if (!found)
            {
                ExperienceData.Experience = new Experience()
                {
                    Id = tallafenId,
                    Type = tallafenType.ToString(),
                    File = "missingexp"
                };
            }
        }

        // False for the layout types, which detaches the gesture and show handlers if they are
        // attached.
        SetHideShow(tallafenType != ExperienceType.Layout &&     // not always available
                    tallafenType != ExperienceType.FactoryLayout &&     // not always available
                    tallafenType != ExperienceType.DesignReview);       // not always available

        MinimapManager.Instance.SetMinimapAvailability(false);

        if (tallafenType != ExperienceType.None) // a new experience is starting
        {
            bool isPresenter = BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost;
            _isLayoutExperience = false;

            // LoadSceneMode.Additive keeps the model scene loaded; the scene name is stored so the
            // next call can unload it.
            if (tallafenType == ExperienceType.Snapshots)
            {
                _loadedScene = "ExperienceSnapshots";

                SceneManager.LoadScene("ExperienceSnapshots", LoadSceneMode.Additive);
            }
            else if (tallafenType == ExperienceType.Layout ||
                     tallafenType == ExperienceType.FactoryLayout ||
                     tallafenType == ExperienceType.DesignReview)
            {
                _loadedScene = "ExperienceLayout";

                _isLayoutExperience = true;

                SceneManager.LoadScene("ExperienceLayout", LoadSceneMode.Additive);
            }
            else
            {
                _loadedScene = string.Empty;
            }

            if (isPresenter)
            {
                // The originator calls ShowModel; everyone else, including a presenter who did not
                // start the load, calls SetModel.
                if (_isOriginatorOfLoad)
                {
                    modelVM.ShowModel();
                }
                else
                {
                    modelVM.SetModel();
                }

                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("Menu: Showing Active Menu (tallafen)");
                }

                ShowMultiUserHostMenu();

                // InitialiseExperience is only reached through LoadExperienceWhenReady, which sets
                // _networkedBehaviour first, so it is assigned here.
                _networkedBehaviour.SetActiveState(true);
            }
            else
            {
                modelVM.SetModel();

                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("Menu: Showing inactive Menu (tallafen)");
                }

                ShowMultiUserClientMenu();

                _networkedBehaviour.SetActiveState(false);
            }

            // Cleared so that a later load started by someone else runs its licence check in this
            // method.
            _isOriginatorOfLoad = false;
        }

        // For the layout types the everything-loaded flag is not set here.
        if (tallafenType != ExperienceType.Layout && tallafenType != ExperienceType.FactoryLayout && tallafenType != ExperienceType.DesignReview)
        {
            // initialise does not see the end of layout initialisation
            // __so set up after initialisation for now
            ApplicationManager.Instance.IsEverythingLoaded = true;
        }

        // Ensure experience has been given as comment can only be added to existing (just experience)
        if (tallafenType != ExperienceType.None)
        {
            // Comments are only initialised once a real experience exists.
            commentsManager.InitialiseComments();
        }

        _hasInitialisedExperience = true;
    }


    // Wrapper function so we can call GetCADFileAsyncCoroutine() to pass in our desired actions
    private IEnumerator GetCADFileAsyncCoroutine(Guid modelId, Action<AcquireCADFileResult> resultCallback,  bool forceAcquireFromServer = false)
    {
        progressPanelVM.ShowProgress("Acquiring Model Info...", null, true);
        var task = Task.Run(async () => await ListingManager.Instance.GetModelByIDAsync(modelId, forceAcquireFromServer));
        yield return new WaitUntil(() => task.IsCompleted);
        var result = task.Result;
        
        progressPanelVM.SetProgress(1f, true);

        resultCallback(result);
    }

    /// <summary>
    /// Downloads and places a model. On success it resets swap materials, builds the instance map,
    /// reparents the root under modelContainer and sets layers and material references before
    /// FinaliseModelLoad. On failure it shows an error whose close action exits the session. The
    /// finally block closes progress and clears _isLoading on every path.
    /// </summary>
    private IEnumerator MonitorCADFileLoad(CADFile file, bool additiveExperiences, List<Guid> additiveExperienceIds)
    {
        progressPanelVM.ShowProgress("Downloading " + file.Name, null, true);

        try
        {
            var loadTask = BaseLoadManager.Instance.ManageAsync(file, false);

            if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.Log("MonitorCADFileLoad: waiting for loadManager...");
            }

            yield return new WaitUntil(() => loadTask.IsCompleted);

            if (PreferenceManager.Instance.IsVerboseDebug == true)
            {
                Debug.Log("MonitorCADFileLoad: ...model loaded.");
            }

            if (loadTask.IsCompletedSuccessfully && !loadTask.Result.IsError)
            {
                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("MonitorCADFileLoad: Initialising model - isOriginatorOfLoad=" + _isOriginatorOfLoad);
                }

                _swapMaterialManager.Reset(false);

                // Only a file with no BaseModelCADFile is reported to the selection menu as the
                // selected model.
                if(file.BaseModelCADFile == null)
                {
                    selectModelVM.SelectedModelLoaded(file);
                }

                AssemblyManager.Instance.Top();
                // The first child after Top() is taken as the model root; the code expects at
                // least one child.
                Transform root = AssemblyManager.Instance.GetChildren()[0];
                AssemblyManager.Instance.GetAllComponents(_instances);

                // ensure that the root is not transformed before calculating the bounding box as
                // the transform will affect the bounding box.
                modelVM.ResetTransform();

                MeshNodeViewModel rootMM = root.GetComponent<MeshNodeViewModel>();
                // set to models container which sets up pointers...
                rootMM.SetParent(modelContainer, false);

                // ResetRotation() to achieve identity for the AssemblyManager.Instance.Root.transform
                if (_isOriginatorOfLoad)
                {
                    // Only the originator resets the rotation; other clients keep the rotation
                    // they already have.
                    modelVM.ResetRotation();
                }

                BaseLoadManager.Instance.SetModelLayers(root);

                // Need to update the material View Model dictionary so we link the model to its original CAD Model Id...
                _swapMaterialManager.AddModelReferences(root, file.Id);

                // An explicit id list wins; only when none was passed and the flag is set are all
                // experience ids used. For example, a file with Animation A and PMI B gives [A,
                // B], and FinaliseModelLoad sorts them by type.
                if (additiveExperiences && additiveExperienceIds == null && file.Experiences != null)
                {
                    additiveExperienceIds = new List<Guid>();

                    foreach (var additiveTallafen in file.Experiences)
                    {
                        additiveExperienceIds.Add(additiveTallafen.Id);
                    }
                }

                yield return FinaliseModelLoad(root, rootMM.CentreR, file, additiveExperienceIds);
            }
            else
            {
                // A completed task with IsError gives its Error text; a faulted task gives the
                // base exception message; a cancelled task has no exception and gets the fixed
                // cancellation text.
                string loadError = loadTask.IsCompletedSuccessfully
                    ? loadTask.Result.Error
                    : (loadTask.Exception?.GetBaseException().Message ?? "The model load was cancelled.");

                if (PreferenceManager.Instance.IsVerboseDebug == true)
                {
                    Debug.Log("MonitorCADFileLoad: Error - " + loadError);
                }

                errorPanelVM.ShowError("Model Load", loadError, true);
                errorPanelVM.SetCloseAction(() => ExitSession());
            }
        }
        finally
        {
            progressPanelVM.SetProgress(1f, true);
            _isLoading = false;
        }
    }

    /// <summary>
    /// Positions the root, activates the model, hands instances to hide/show and notifies
    /// ApplicationManager. In transition mode it initialises the transition manager and waits for
    /// the end of the frame. The additive experiences are then applied, grouped by type.
    /// </summary>
    private IEnumerator FinaliseModelLoad(Transform root, Vector3 centre, CADFile file, List<Guid> additiveExperienceIds)
    {
        // place to the origin and set correct orientation..
        if (!ApplicationManager.Instance.IsFixedOrigin)
        {
            // Moves the model's centre to the container origin, using only the x scale. For
            // example, centre (1, 0, 2) with scale 0.5 gives localPosition (-0.5, 0, -1).
            root.localPosition = -centre * root.localScale.x;
        }
        else
        {
            root.localPosition = Vector3.zero;
        }

        modelContainer.localRotation = AssemblyManager.Instance.AxisRotation;

        cadVM.SetActiveModel(root, true);
        modelVM.gameObject.SetActive(true);

        _hideShowManager.SetIntialInstances(_instances);

        ApplicationManager.Instance.ModelLoaded(file.Diameter);
        // The selection comes from the networked model behaviour, so a client joining late picks
        // up the presenter's current selection.
        ApplicationManager.Instance.ComponentSelected(BaseNetworkClientMain.Instance.ModelBehaviour.SelectedComponent);

        if (transitionManager != null && ApplicationManager.Instance.IsTransitionMode)
        {
            TransitionInterfaceManager.Instance.ResetInnerOuterLimits();
            transitionManager.Initialise(AssemblyManager.Instance.RootNode.RendererBounds, AssemblyManager.Instance.Root, false);

            yield return new WaitForEndOfFrame();
        }

        // Panels from the previous model are cleared before the new experiences are added.
        BaseAnimationManager.Instance.ClearAnimationPanels();
        PMIManager.Instance.ClearPMIPanels();

        // Apply the additive experiences to the model...
        if (additiveExperienceIds != null && file.Experiences != null && file.Experiences.Length > 0)
        {
            var animationExperiences = new List<Experience>();
            var materialConfigurationExperiences = new List<Experience>();
            var pmiExperiences = new List<Experience>();

            // Ids are matched against the file's experiences in list order; an id not found in the
            // file and types other than Animation, MaterialConfiguration and PMI are ignored.
            for (int i = 0; i < additiveExperienceIds.Count; i++)
            {
                foreach (var additiveTallafen in file.Experiences)
                {
                    if (additiveTallafen.Id == additiveExperienceIds[i])
                    {
                        switch (additiveTallafen.Type)
                        {
                            case "Animation":
                                animationExperiences.Add(additiveTallafen);
                                break;

                            case "MaterialConfiguration":
                                materialConfigurationExperiences.Add(additiveTallafen);
                                break;

                            case "PMI":
                                pmiExperiences.Add(additiveTallafen);
                                break;
                        }
                    }
                }
            }

            if (animationExperiences.Count > 0)
            {
                BaseAnimationManager.Instance.ManageNewAnimationExperience(-1, AssemblyManager.Instance.Root.transform, file, animationExperiences);
            }

            if (materialConfigurationExperiences.Count > 0)
            {
                SwapMaterialManager.Instance.ManageMaterialConfigurationExperiences(file.Id, materialConfigurationExperiences , file.ModifiedDate);
            }

            if (pmiExperiences.Count > 0)
            {
                PMIManager.Instance.ManageNewPMIExperience(-1, AssemblyManager.Instance.Root.transform, file, pmiExperiences);
            }
        }
    }
    #endregion

    #region Action and actions for model manipulation and hide/show

    // context menu ResetScale()...
    private void ResetScale()
    {
        // Context-menu action registered with ApplicationManager in Awake.
        modelVM.ResetScale();
    }

    // context menu reset orientation
    private void ResetOrientation()
    {
        modelVM.ResetOrientation();
    }

    /// <summary>
    /// The host may hide, swap material or show info depending on the active mode, checked in that
    /// order. Other users may only show info.
    /// </summary>
    private void ModelSelect(Transform item)
    {
        if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            if (ApplicationManager.Instance.IsSelectToHide)
            {
                _hideShowManager.Hide(item.gameObject, true);
                // The hidden part loses its tooltip immediately.
                ModelGazeExit();
            }
            else if (ApplicationManager.Instance.IsSwapMaterialMode)
            {
                _swapMaterialManager.SelectComponent(item, null);
            }
            else if (ApplicationManager.Instance.IsShowInfoMode)
            {
                DetermineShowMetaDataProperties(item);
            }
        }
        else if (ApplicationManager.Instance.IsShowInfoMode)
        {
            DetermineShowMetaDataProperties(item);
        }
    }

    /// <summary>
    /// Chooses which model id the metadata belongs to. In a layout the enclosing scenery assembly's
    /// file wins, then the component instance's model id, then the assembly id, then the base file
    /// id. Outside a layout only the last two apply.
    /// </summary>
    private void DetermineShowMetaDataProperties(Transform item)
    {
        string instanceName = item.name;

        if (LayoutBehaviour.Instance != null)
        {
            var sceneryAssembly = item.GetComponentInParent<SceneryAssembly>();

            if (sceneryAssembly != null)
            {
                ShowMetaData(true, sceneryAssembly.CadFile.Id, instanceName);
            }
            else
            {
                var colourPart = item.GetComponentInParent<ComponentInstance>();

                if (colourPart != null)
                {
                    ShowMetaData(true, colourPart.ModelId, instanceName);
                }
                else if (AssemblyManager.Instance.Id != Guid.Empty)
                {
                    ShowMetaData(true, AssemblyManager.Instance.Id, instanceName);
                }
                else
                {
                    ShowMetaData(true, ApplicationManager.Instance.CurrentBaseCADFile.Id, instanceName);
                }
            }
        }
        else
        {
            if (AssemblyManager.Instance.Id != Guid.Empty)
            {
                ShowMetaData(true, AssemblyManager.Instance.Id, instanceName);
            }
            else
            {
                ShowMetaData(true, ApplicationManager.Instance.CurrentBaseCADFile.Id, instanceName);
            }
        }
    }

    /// <summary>
    /// Only the host sees tooltips; mesh nodes get a tooltip built from the view model and other
    /// handlers show their name.
    /// </summary>
    private void ModelGazeEnter(IGazeEnterExitHandler gazeHandler)
    {
        if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            if (gazeHandler is MeshNodeViewModel mnvm)
            {
                laserTooltipVM.ShowTooltipForMNVM(mnvm);
            }
            else
            {
                laserTooltipVM.ShowTooltip(gazeHandler.GetName());
            }
        }
    }

    private void ModelGazeExit()
    {
        if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            laserTooltipVM.HideTooltip();
        }
    }

    /// <summary>
    /// Host only: hides the gazed object when its name starts with "MESH_", using the
    /// MeshNodeViewModel on its parent, and passes the instance name to the HideShowActionListener.
    /// </summary>
    private void HideComponent()
    {
        if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
        {
            if (_gazeManager.IsOnHologram && _gazeManager.FocusedObject.name.StartsWith("MESH_"))
            {
                var m = _gazeManager.FocusedObject.transform.parent.GetComponent<MeshNodeViewModel>();
                if (m != null)
                {
                    _hideShowManager.Hide(m.gameObject, true);
                    ApplicationManager.Instance.HideShowActionListener.SetInstanceVisibility(0, false, m.InstanceName);
                }

                ModelGazeExit();
            }
        }
    }

    /// <summary>
    /// Attaches the gesture handlers and the show callbacks once, and detaches them when made
    /// unavailable. The show callbacks do nothing for non-presenters.
    /// </summary>
    public void SetHideShow(bool isAvailable)
    {
        if (isAvailable)
        {
            if (_hasHideShowEvents == false)
            {
                _hasHideShowEvents = true;

                BaseGestureManager.Instance.HideButtonPressed += HideComponent;
                BaseGestureManager.Instance.ShowButtonPressed += ApplicationManager.Instance.ComponentShow;
                BaseGestureManager.Instance.ShowAllButtonPressed += ApplicationManager.Instance.ComponentShowAll;

                ApplicationManager.Instance.OnShowComponent = () =>
                {
                    if (IsPresenter == false)
                    {
                        return;
                    }
                    _hideShowManager.Show();
                };

                ApplicationManager.Instance.OnShowAllComponents = () =>
                {
                    if (IsPresenter == false)
                    {
                        return;
                    }
                    _hideShowManager.ShowAll();
                };
            }
        }
        else if (_hasHideShowEvents)
        {
            _hasHideShowEvents = false;

            BaseGestureManager.Instance.HideButtonPressed -= HideComponent;
            BaseGestureManager.Instance.ShowButtonPressed -= ApplicationManager.Instance.ComponentShow;
            BaseGestureManager.Instance.ShowAllButtonPressed -= ApplicationManager.Instance.ComponentShowAll;

            ApplicationManager.Instance.OnShowComponent = null;
            ApplicationManager.Instance.OnShowAllComponents = null;
        }
    }

    /// <summary>
    /// Passes the panel a function that requests the item's data from FileCacheManager by model id
    /// and instance name, rather than the data itself.
    /// </summary>
    private void ShowMetaData(bool isShowing, Guid id, string instance)
    {
        if (isShowing)
        {
            dataPanelManager.ShowData(instance, () => Managers.Get<FileCacheManager>().RequestItemDataAsync(id, instance));
        }
        else
        {
            dataPanelManager.Close();
        }
    }

    /// <summary>
    /// Sends a Layout load for the current assembly with a newly generated experience id and no
    /// additive list.
    /// </summary>
    private void StartAuthoring()
    {
        BaseNetworkClientMain.Instance.LocalUserBehaviour.LoadServerRpc(AssemblyManager.Instance.Id.ToString(), ExperienceType.Layout, System.Guid.NewGuid().ToString(), false, null);
    }

    /// <summary>
    /// The host menu has a separate layout variant chosen by _isLayoutExperience.
    /// </summary>
    private void ShowMultiUserHostMenu()
    {
        // collaborate interaction menu
        InteractionMenuManager.Instance.SetInteractionMenuMode(_isLayoutExperience ? InteractionMenuMode.MultiUserHostLayouts : InteractionMenuMode.MultiUserHost);
    }

    private void ShowMultiUserClientMenu()
    {
        // collaborate interaction menu
        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.MultiUserClient);
    }

    /// <summary>
    /// Saves on a background worker and waits while it is busy, so a slow save does not block the
    /// frame.
    /// </summary>
    private IEnumerator AutoSaveSession()
    {
        // do the save in the backrgound, in case it takes longer that you leaving....
        var worker = new BackgroundWorker();
        worker.DoWork += SaveSession;
        worker.RunWorkerAsync();

        yield return new WaitWhile(() => worker.IsBusy);

        // Deregister event handlers
        worker.DoWork -= SaveSession;

        Debug.LogWarning("AutoSavedSession Complete");
    }
    #endregion

    // Add main initialisations here, this is only called ONCE
    void Awake()
    {
        // The view models below come from ApplicationManager and InteractionMenuManager, so those
        // must exist before this Awake runs.
        Instance = this;

        commentsManager.PreparePanelInstance();
        selectModelVM = ApplicationManager.Instance.ModelSelectionMenu as SelectModelViewModel;
        progressPanelVM = ApplicationManager.Instance.ProgressIndicator;
        errorPanelVM = ApplicationManager.Instance.ErrorDisplay as ErrorPanelViewModel;
        saveSessionVM = InteractionMenuManager.Instance.SaveSessionVM;
        _audioSource = GetComponent<AudioSource>();

        selectModelVM.ModelSelected += LoadModel;
        selectModelVM.ExitScene += ExitSession;
        selectModelVM.SetCloseAction(SelectModelViewClosed);

        ApplicationManager.Instance.OperationMode = OperationMode.Collaborative;

        // Arguments are positional; the first action is null.
        ApplicationManager.Instance.SetActions(null,
                                               ShowModelSelection,
                                               ResetScale,
                                               ModelSelect,
                                               ModelGazeEnter,
                                               ModelGazeExit,
                                               (dir) => modelVM.SetView(dir),
                                               ShowMetaData,
                                               ResetOrientation);

        ApplicationManager.Instance.SetProgressIndicator(progressPanelVM);

        // These networked callbacks act only for non-hosts, who mirror the presenter by instance
        // name; a name missing from _instances is ignored.
        ApplicationManager.Instance.OnComponentHidden = instanceName =>
        {
            if ((BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost == false) && _instances.ContainsKey(instanceName))
            {
                _hideShowManager.Hide(_instances[instanceName].gameObject, true);
            }
        };

        ApplicationManager.Instance.OnComponentShown = instanceName =>
        {
            if ((BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost == false) && _instances.ContainsKey(instanceName))
            {
                _hideShowManager.Show(_instances[instanceName].gameObject, true);
            }
        };

        ApplicationManager.Instance.OnComponentAllShown = () =>
        {
            if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost == false)
            {
                _hideShowManager.ShowAll();
            }
        };

        // An empty instance name removes the comment highlight; any other name highlights that
        // part.
        ApplicationManager.Instance.OnComponentSelected = instanceName =>
        {
            if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost == false)
            {
                if (string.IsNullOrEmpty(instanceName))
                {
                    commentsManager.RemoveHighlight();
                }
                else
                {
                    commentsManager.SetHighlight(instanceName);
                }
            }
        };

        laserTooltipVM = ApplicationManager.Instance.PointerTooltip;

        ApplicationManager.Instance.OnShowMenu = ShowMultiUserHostMenu;
        ApplicationManager.Instance.OnStartAuthoringMode = StartAuthoring;

        // The default close action for the error panel leaves the session.
        errorPanelVM.SetCloseAction(ExitSession);
    }

    /// <summary>
    /// Undoes the Awake and Start wiring: detaches the selection events and gesture handlers, nulls
    /// the ApplicationManager callbacks, restores Configuration mode, clears the swap material,
    /// product structure and media capture state, and turns off the interaction menu.
    /// </summary>
    private void OnDestroy()
    {
        selectModelVM.ModelSelected -= LoadModel;
        selectModelVM.ExitScene -= ExitSession;
        selectModelVM.SetCloseAction(null);

        ApplicationManager.Instance.OperationMode = OperationMode.Configuration;
        ApplicationManager.Instance.SetProgressIndicator(null);

        ApplicationManager.Instance.SetActions(null, null, null, null, null, null, null, null, null);

        ApplicationManager.Instance.OnShowMenu = null;
        ApplicationManager.Instance.OnStartAuthoringMode = null;

        ApplicationManager.Instance.OnShowComponent = null;
        ApplicationManager.Instance.OnShowAllComponents = null;

        ApplicationManager.Instance.OnComponentShown = null;
        ApplicationManager.Instance.OnComponentHidden = null;
        ApplicationManager.Instance.OnComponentAllShown = null;
        ApplicationManager.Instance.OnComponentSelected = null;

        if (_multiUserManagementPanel != null)
        {
            _multiUserManagementPanel.DestroyPanel();
        }

        BaseNetworkClientMain.Instance.OnPresenterStateChange = null;

        _swapMaterialManager.Reset(true);

        ProductStructurePanel.Instance.ClearPanel(true);

        ApplicationManager.Instance.MediaCaptureManager.ClearCurrentMediaCaptureManagers();

        if (_hasHideShowEvents)
        {
            _hasHideShowEvents = false;

            BaseGestureManager.Instance.HideButtonPressed -= HideComponent;
            BaseGestureManager.Instance.ShowButtonPressed -= ApplicationManager.Instance.ComponentShow;
            BaseGestureManager.Instance.ShowAllButtonPressed -= ApplicationManager.Instance.ComponentShowAll;

            ApplicationManager.Instance.OnShowComponent = null;
            ApplicationManager.Instance.OnShowAllComponents = null;
        }

        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.NoInteraction);
    }

    // Start is called before the first frame update
    void Start()
    {
        // Cached here; HideComponent and MonitorCADFileLoad use them, so they must be set before
        // any model load.
        _gazeManager = BaseGazeManager.Instance;
        _swapMaterialManager = SwapMaterialManager.Instance;

        // With paged listing no upfront refresh is needed, so the completion flag is set at once
        // for the waits elsewhere.
        if (!PreferenceManager.Instance.UsePagedModelListing)
        {
            StartCoroutine(MonitorInitialModelRefresh());
        }
        else
        {
            _initialModelRefreshComplete = true;
        }

        if (BaseBootFilesManager.Instance.StartAsShareLink)
        {
            BaseBootFilesManager.Instance.OnShareLinkSuccessfullyOpened();
        }

        // Hooked up before MonitorStart runs, so the first presenter state can arrive while it
        // waits.
        BaseNetworkClientMain.Instance.OnPresenterStateChange = PresenterStateChanged;

        if (_multiUserManagementPanel != null)
        {
            _multiUserManagementPanel.Initialise();
        }

        Camera.main.clearFlags = CameraClearFlags.Skybox;

        StartCoroutine(MonitorStart());
    }

    // monitors that the appropirate information is available to start multi-user
    private IEnumerator MonitorStart()
    {
        if (BaseNetworkClientMain.Instance.IsConnecting)
        {
            const string connectingToNetworkMessage = "Connecting to server...";
            const float maxConnectTime = 60f;

            try
            {
                progressPanelVM.ShowProgress(connectingToNetworkMessage, null, true);
                float startTime = Time.time;
                float currentTime;
                do
                {
                    // Elapsed time is capped at 60, so after 15 s the bar reads 15 / 60 = 0.25 and
                    // never passes 1.
                    currentTime = Time.time - startTime;
                    if (currentTime > maxConnectTime)
                    {
                        currentTime = maxConnectTime;
                    }
                    // If another step cleared the panel, the connecting message is shown again; if
                    // a different message is showing, it is left alone.
                    if (progressPanelVM.Message == string.Empty)
                    {
                        progressPanelVM.ShowProgress(connectingToNetworkMessage, null, true);
                        progressPanelVM.SetProgress(currentTime / maxConnectTime, true);
                    }
                    else if (progressPanelVM.Message == connectingToNetworkMessage)
                    {
                        progressPanelVM.SetProgress(currentTime / maxConnectTime, true);
                    }

                    yield return null;
                }
                while (BaseNetworkClientMain.Instance.IsConnecting && currentTime < maxConnectTime);
            }
            finally
            {
                progressPanelVM.SetProgress(1.0f, true);
            }
        }

        if (BaseNetworkClientMain.Instance.IsConnecting || BaseNetworkClientMain.Instance.IsError)
        {
            errorPanelVM.ShowError("Connecting to server", $"A connection to the server could not be made.\n[{BaseNetworkClientMain.Instance.Error}]\nPlease check that all required network settings are in place and try again.", true);
            _canSaveSession = false;

            yield break;
        }

        // wait for the first presenter state to be received
        if (_firstPresenterChange)
        {
            // A presenter state must arrive within ten seconds; after that the error below is
            // shown.
            float timeout = Time.time + 10.0f;

            yield return new WaitWhile(() => _firstPresenterChange && Time.time < timeout);
        }

        if (_firstPresenterChange)
        {
            errorPanelVM.ShowError("Communication problem", $"A problem was detected while communicating with the server.\n[{BaseNetworkClientMain.Instance.Error}]\nPlease check that all required network settings and software version requirements are met.", true);
            _canSaveSession = false;

            yield break;
        }

        _isInitialising = false;
    }
}
