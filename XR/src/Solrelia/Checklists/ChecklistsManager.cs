/*
 * Runs the checklist mode of a multi-user session. The presenter (host) picks a checklist template
 * or a saved instance from a web service. The file is fetched through a file cache, parsed in the
 * background and shown in one of several panels that SetInterfaceState switches between. Host
 * edits go through the Notify methods, which raise local events and, when this user is host,
 * forward each change to the layout action listener. Other users mirror those changes through the
 * NetworkReceive methods. Messages that arrive while a user is joining late are buffered by the
 * StoreLateUserJoin methods and replayed by ApplyLateUserJoinActions once a checklist exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.Utility;
using Solrelia.InteractionMenu;

using Tallafen.ProductionLayout;

namespace Solrelia.Checklists
{
  /// <summary>
  /// Primary controller for all aspects of the Checklists mode.
  /// Functionality is split into subcomponents which communicate via this controller.
  /// </summary>
  public class ChecklistsManager : MonoBehaviour
  {
    /// <summary>
    /// Assigned in Awake to the component that woke most recently; OnDestroy does not clear it.
    /// </summary>
    public static ChecklistsManager Instance { get; private set; }

    public Checklist CurrentChecklist { get { return _currentChecklist; } }
    public StepStatusIndicatorSettings StatusIndicatorGreen { get { return _settingsGreen; } }
    public StepStatusIndicatorSettings StatusIndicatorOrange { get { return _settingsOrange; } }
    public StepStatusIndicatorSettings StatusIndicatorRed { get { return _settingsRed; } }
    public StepStatusIndicatorSettings StatusIndicatorUndefined { get { return _settingsUndefined; } }
    /// <summary>
    /// Starts as true and stays true unless OnPresenterStateChanged runs, which happens only when
    /// Awake finds a network client, checklists enabled and a checklists licence.
    /// </summary>
    public bool IsHost { get { return _isHost; } }
    /// <summary>
    /// Changed only through SetAdhocMode: set true by EnterAdhocCreationMode and false whenever a
    /// checklist file finishes loading.
    /// </summary>
    public bool IsAdhocCreationMode { get; private set; }
    public ErrorPanelViewModel ErrorPanel { get { return _errorPanelVM; } }

    // DEBUG SERIALISED PRIVATE FIELDS //

    [SerializeField]
    private ChecklistsPanel _checklistsPanel;
    /// <summary>
    /// Shown by SetHostIsViewingChecklistState only to non-host users while the host has no
    /// checklist open.
    /// </summary>
    [SerializeField]
    private GameObject _hostNotViewingChecklistBlockingPanel;
    /// <summary>
    /// Made interactable only for the host, so other users can watch the panels but not edit them.
    /// </summary>
    [SerializeField]
    private CanvasGroup _panelContentAreaCanvasGroup;

    // UI ELEMENTS //

    [SerializeField]
    private ChecklistPinManager _pinManager;
    /// <summary>
    /// Receives removed-model notifications, but only on the host while a checklist is open.
    /// </summary>
    [SerializeField]
    private ChecklistPartSelectManager _partSelectManager;

    [SerializeField]
    private TextMeshProUGUI _titleText;
    [SerializeField]
    private Button _backButton;
    /// <summary>
    /// Most interface states show this only to the host; OnBackButtonPressed chooses where it leads
    /// from _currentInterfaceState.
    /// </summary>
    [SerializeField]
    private InteractionMenuToggle _pinToggle;
    /// <summary>
    /// Switched off, but never hidden, by SetInterfaceState and by SetModeActiveState when the mode
    /// is deactivated.
    /// </summary>
    [SerializeField]
    private InteractionMenuToggle _partSelectToggle;

    [Header("Panels")]
    [SerializeField]
    private ChecklistIdentifierSelectionPanel _checklistIdentifierSelectionPanel;
    [SerializeField]
    private ChecklistInstanceSelectionPanel _checklistInstanceSelectionPanel;
    [SerializeField]
    private ChecklistOverviewPanel _checklistOverviewPanel;
    [SerializeField]
    private ChecklistStepPanel _checklistStepPanel;
    [SerializeField]
    private ProgressPanelViewModel _progressPanelVM;
    [SerializeField]
    private ErrorPanelViewModel _errorPanelVM;
    /// <summary>
    /// Offers "new or saved". Its first callback starts a new checklist and its second lists saved
    /// instances.
    /// </summary>
    [SerializeField]
    private QuestionDialogViewModel _openChecklistQDVM;
    /// <summary>
    /// Used by ExitChecklist to ask whether to save before leaving a checklist.
    /// </summary>
    [SerializeField]
    private QuestionDialogViewModel _saveChecklistQDVM;

    /// <summary>
    /// Awake disables this group and shows the message when a checklists licence exists without a
    /// comments licence.
    /// </summary>
    [Header("Licensing")]
    [SerializeField]
    private CanvasGroup _licensedCommentsCV;
    [SerializeField]
    private GameObject _noLicensedCommentsMessage;

    /// <summary>
    /// Returned both by the StatusIndicator properties and by GetStepIndicatorSettings.
    /// </summary>
    [Header("Step Status Indicator Settings")]
    [SerializeField]
    private StepStatusIndicatorSettings _settingsGreen;
    [SerializeField]
    private StepStatusIndicatorSettings _settingsOrange;
    [SerializeField]
    private StepStatusIndicatorSettings _settingsRed;
    [SerializeField]
    private StepStatusIndicatorSettings _settingsUndefined;

    // PRIVATE FIELDS //

    // RUNTIME MEMBERS //

    private FileCacheManager _cacheManager = null;
    /// <summary>
    /// Replaced on every LoadChecklist; OnChecklistLoadCompleted reads the parsed
    /// ChecklistDefinition from it.
    /// </summary>
    private LoadChecklistFile _loadChecklistFile = null;
    /// <summary>
    /// Non-null only while MonitorChecklistLoad is polling it; the coroutine sets it back to null
    /// when the load ends.
    /// </summary>
    private ExperienceFileLoaded _checklistTallafenFileLoader = null;
    /// <summary>
    /// Set only when the host picks a template. Used to check out a new instance, to filter saved
    /// instances and to name the checklist on load.
    /// </summary>
    private ChecklistIdentifier _currentIdentifier = null;
    /// <summary>
    /// Set when a saved instance is picked; its Id becomes the CheckedOutInstanceID for host
    /// instance loads, so later saves and deletes target it.
    /// </summary>
    private ChecklistInstanceIdentifier _currentInstanceIdentifier = null;

    [Header("Serialized for Debug")]
    private Checklist _currentChecklist = null;
    private ChecklistInstanceIdentifier[] _templateInstances = null;

    /// <summary>
    /// Read by OnBackButtonPressed to decide which screen the back button returns to.
    /// </summary>
    private ChecklistInterfaceState _currentInterfaceState = ChecklistInterfaceState.NoHostChecklist;
    /// <summary>
    /// Assigned only in Awake under the network and licence checks. While it is null, every
    /// NetworkSend method sends nothing.
    /// </summary>
    private ILayoutActionListener _actionListener = null;

    // Late User Join state //

    private bool _isFirstCheckout = false;
    private bool _isHost = true;
    private bool _hostIsViewingChecklist = false;
    /// <summary>
    /// Step the host was showing when this user joined late; a negative value means the overview.
    /// </summary>
    private int _lateUserJoinChecklistStep = -1;
    /// <summary>
    /// Step add and remove messages in arrival order, keyed by message type with the step index as
    /// value. They are replayed before field changes so that the step indices those changes refer
    /// to exist.
    /// </summary>
    private List<KeyValuePair<ChecklistModificationType, int>> _lateUserJoinChecklistStepAddCommands =
      new List<KeyValuePair<ChecklistModificationType, int>>();
    /// <summary>
    /// Outer key is step index, inner key is modification type as int, value is content. A later
    /// message for the same step and type overwrites the earlier one. Checklist-level changes are
    /// sent by this class with index -1.
    /// </summary>
    private Dictionary<int, Dictionary<int, string>> _lateUserJoinChecklistModifications =
      new Dictionary<int, Dictionary<int, string>>();
    /// <summary>
    /// Set by StoreLateUserJoinChecklistModification and cleared at the end of
    /// ApplyLateUserJoinActions.
    /// </summary>
    private bool _hasUnappliedLateJoinActions = false;

    // EVENTS FOR UI //

    public Action<ChecklistInterfaceState> InterfaceStateChanged;
    /// <summary>
    /// Raised by NotifyCurrentStepChanged before anything is sent to the network.
    /// </summary>
    public Action<ChecklistStep> CurrentStepChanged;

    // Step editing events //

    public Action<ChecklistStep> StepEdited;
    public Action<ChecklistStep> StepAdded;
    /// <summary>
    /// Carries no index; listeners must re-read the current checklist's steps.
    /// </summary>
    public Action StepRemoved;

    // Host status events //

    public Action<bool> HostStatusChanged;

    // Misc events //
    public Action<bool> AdhocCreationModeChanged;

    /// <summary>
    /// Holds the error from the most recent checklist or instance list request, overwritten on each
    /// call.
    /// </summary>
    private string _error;

    /// <summary>
    /// Stops Initialise from subscribing to events and fetching templates more than once.
    /// </summary>
    private bool _initialised = false;


    /// <summary>
    /// Wires the panel to this manager. Presenter tracking, comments licensing and the action
    /// listener are set up only when a network client exists and checklists are enabled and
    /// licensed.
    /// </summary>
    private void Awake()
    {
      Instance = this;
      _checklistsPanel.Initialise(this);

      if(BaseNetworkClientMain.Instance != null && PreferenceManager.Instance.EnableChecklists &&
        BaseLicensingManager.Instance.ChecklistsLicense)
      {
        if (!BaseLicensingManager.Instance.CommentsLicense)
        {
          _licensedCommentsCV.interactable = false;
          _noLicensedCommentsMessage.SetActive(true);
        }

        // Applied before subscribing so the current presenter state takes effect even though no
        // change event has fired yet; if host, this also returns to template selection.
        OnPresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
        BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged;
        _actionListener = ApplicationManager.Instance.LayoutActionListener;
      }
    }

    /// <summary>
    /// The panel stays hidden until a load or a late-join message shows it.
    /// </summary>
    private void Start()
    {
      _checklistsPanel.SetPanelIsShowing(false);
    }

    /// <summary>
    /// Removes the presenter handler that Awake added.
    /// </summary>
    private void OnDestroy()
    {
      if (BaseNetworkClientMain.Instance != null && BaseLicensingManager.Instance.ChecklistsLicense)
      {
        BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
      }
    }

    /// <summary>
    /// Called when changing model, to destroy the Checklist module since it is tied to a particular assembly
    /// </summary>
    public void Deactivate()
    {
      // Unsubscribed before the panel is destroyed so menu mode changes no longer reach this
      // component.
      InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
      _checklistsPanel.DestroyPanel();
      Destroy(_checklistsPanel.gameObject);
    }


    // PRIVATE FUNCTIONS //

    /// <summary>
    /// Submit this mode to the Interaction Menu once the model is loaded in
    /// </summary>
    private void Initialise()
    {
      // Runs once, on the first activation of the mode. A host immediately fetches the template
      // list, which blocks until the web call returns, and shows it; other users wait in
      // NoHostChecklist.
      if (!_initialised)
      {
        // AcquireChecklistFile also resolves this lazily, because a network load can arrive before
        // the mode was ever activated.
        _cacheManager = Managers.Get<FileCacheManager>();
        _checklistStepPanel.Initialise();
        InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
        // Lets the open checklist link parts whose component instances appear after it was loaded.
        BaseComponentManager.Instance.NewComponentInstanceAdded += OnNewComponentInstanceAdded;

        if (_isHost)
          DisplayChecklistIdentifiersSelection(GetAvailableChecklistIdentifiers());
        else
          SetInterfaceState(ChecklistInterfaceState.NoHostChecklist);
      }

      // Set even on repeat calls; the guard above is what keeps the setup from running twice.
      _initialised = true;
    }


    /// <summary>
    /// Activation runs the one-time Initialise. Pins follow the active flag, and deactivation also
    /// turns off the pin and part-select toggles.
    /// </summary>
    public void SetModeActiveState(bool active)
    {
      if(active)
        Initialise();

      _pinManager.SetPinActiveStates(active);

      if (!active)
      {
        // Only toggles that are currently on are switched off; a toggle without a LinkedToggle is
        // skipped.
        if (_pinToggle.LinkedToggle != null && _pinToggle.LinkedToggle.isOn)
          _pinToggle.SetToggleState(false, false);
        if (_partSelectToggle.LinkedToggle != null && _partSelectToggle.LinkedToggle.isOn)
          _partSelectToggle.SetToggleState(false, false);
      }
    }

    #region Adhoc checklists

    /// <summary>
    /// Stores the flag and then tells listeners, so handlers already see the new
    /// IsAdhocCreationMode value.
    /// </summary>
    private void SetAdhocMode(bool isAdhocMode)
    {
      IsAdhocCreationMode = isAdhocMode;
      if (AdhocCreationModeChanged != null)
        AdhocCreationModeChanged(IsAdhocCreationMode);
    }

    /// <summary>
    /// A null identifier makes GetChecklistInstanceIdentifiersForChecklist keep only instances
    /// whose TemplateId is the literal "Adhoc", so the second choice lists saved ad-hoc checklists.
    /// </summary>
    public void AdhocModeSelected()
    {
      _openChecklistQDVM.Show("Do you want to start a new Ad-Hoc Checklist, or open a previously saved Ad-Hoc Checklist?", QuestionDialogViewModel.Buttons.All,
        EnterAdhocCreationMode, () => { DisplayChecklistInstancesSelection(GetChecklistInstanceIdentifiersForChecklist(null)); });
      _openChecklistQDVM.SetTitleText("Ad-Hoc Checklists");
    }

    /// <summary>
    /// Builds a checklist in memory with one default step instead of loading a file. The host then
    /// broadcasts an instance load with Guid.Empty, which receiving users treat as "enter ad-hoc
    /// mode".
    /// </summary>
    private void EnterAdhocCreationMode()
    {
      Debug.LogWarning("Entering Adhoc Creation Mode");
      SetAdhocMode(true);
      _currentChecklist = new Checklist();
      // Pre-initialise this checklist, since we won't be loading its resource to retrieve the name

      _currentChecklist.InitialiseAsAdhoc();
      // GetDefaultAdhocStep passes _currentChecklist to the new step, so the checklist must be
      // assigned first.
      _currentChecklist.Steps.Add(GetDefaultAdhocStep());

      SetInterfaceState(ChecklistInterfaceState.ChecklistOverview);
      _checklistOverviewPanel.DisplayOverview(_currentChecklist, IsHost);
      _checklistStepPanel.ResetInterface();
      

      if (_isHost)
      {
        // Guid.Empty with isInstanceLoad true means ad-hoc creation; with false it means
        // "checklist closed" (see NetworkSendChecklistDestroy).
        NetworkSendChecklistLoad(true, Guid.Empty);
      }
      else
      { 
        // A non-host reaches this through NetworkReceiveChecklistLoad. No file load will complete
        // for it, so buffered late-join actions are replayed here instead.
        ApplyLateUserJoinActions();
      }
    }

    #endregion

    #region Web request interfaces / checkout logic

    /// <summary>
    /// Runs the async request on the thread pool and waits on Result, so the caller is blocked
    /// until the server answers. Any error is logged and stored in _error, and an empty list is
    /// returned.
    /// </summary>
    public List<ChecklistIdentifier> GetAvailableChecklistIdentifiers()
    {
      Task<(ChecklistIdentifier[], string)> task = Task.Run(() => { return WebClientManager.Instance.GetAvailableChecklistsAsync(); });
      (ChecklistIdentifier[] identifierGUIDs, string error) = task.Result;
      _error = error;

      if (!string.IsNullOrEmpty(_error))
      {
        Debug.LogError("Error acquiring checklists - " + _error);
        return new List<ChecklistIdentifier>();
      }

      return new List<ChecklistIdentifier>(identifierGUIDs);
    }

    /// <summary>
    /// Fetches every instance in the current session, then filters them. With a null identifier it
    /// keeps instances whose TemplateId is "Adhoc". Otherwise it keeps those whose TemplateId
    /// parses to identifier.Id. Errors are logged, filtering still runs, and a null array gives an
    /// empty list.
    /// </summary>
    private List<ChecklistInstanceIdentifier> GetChecklistInstanceIdentifiersForChecklist(ChecklistIdentifier identifier)
    {
      Task<(ChecklistInstanceIdentifier[], string)> task = Task.Run(() => { return WebClientManager.Instance.GetChecklistInstancesAsync(MultiUserGlobals.SessionName); });
      (ChecklistInstanceIdentifier[] instanceMetadataArray, string error) = task.Result;
      _error = error;

      if (!string.IsNullOrEmpty(_error))
      {
        Debug.LogError("Error acquiring checklist instances - " + _error);
      }

      // If acquiring a list of instances for a particular checklist, we do not want to show ALL instances
      List<ChecklistInstanceIdentifier> instanceMetadataSubArray = new List<ChecklistInstanceIdentifier>();
      if (instanceMetadataArray != null)
      {
        foreach (ChecklistInstanceIdentifier instanceMetadata in instanceMetadataArray)
        {
          Guid referencedChecklistGUID = Guid.Empty;
          // "Adhoc" never parses as a Guid, so ad-hoc instances can never match a template
          // identifier.
          bool canParseTemplateId = Guid.TryParse(instanceMetadata.TemplateId, out referencedChecklistGUID);
          if ((identifier == null && instanceMetadata.TemplateId == "Adhoc") ||
            (identifier != null && canParseTemplateId && referencedChecklistGUID == identifier.Id))
          {
            instanceMetadataSubArray.Add(instanceMetadata);
          }
        }
      }

      return instanceMetadataSubArray;
    }

    private void AcquireChecklistFile(bool isInstanceLoad, Guid checklistID)
    {
      if (_cacheManager == null)
        _cacheManager = Managers.Get<FileCacheManager>();

      // Instance loads use the cached "ChecklistInstance.tallafen" and template loads use
      // "Checklist.tallafen". An empty filename means the download or cache lookup failed.
      string request = (isInstanceLoad) ? "ChecklistInstance.tallafen" : "Checklist.tallafen";
      // Waits for the download or cache lookup to finish before returning the file name.
      string checklistFileName = _cacheManager.RequestTemplate(checklistID, request, isInstanceLoad);

      if (string.IsNullOrEmpty(checklistFileName))
      {
        // Handle checklist error
        Debug.LogError("Failed to acquire checklist");
        _errorPanelVM.ShowError("Checklist Error", "Failed to acquire checklist", true);
        return;
      }

      // The host broadcasts only after the file is obtained locally; non-hosts reach this through
      // NetworkReceiveChecklistLoad and do not rebroadcast.
      if (_isHost)
        NetworkSendChecklistLoad(isInstanceLoad, checklistID);

      Debug.Log("Successfully acquired checklist with filename = " + checklistFileName);
      // The returned name is relative to the cache folder.
      string checklistFilePath = Path.Combine(_cacheManager.CachePath, checklistFileName);
      LoadChecklist(checklistFilePath, isInstanceLoad);
    }

    /// <summary>
    /// Stamps model id, session and experience name, then captures view positions and part ids.
    /// After that it zips the checklist as "Checklist.xml" into ZipData and uploads it under
    /// CheckedOutInstanceID, waiting for the result. Preparation must come before zipping so the
    /// captured data is inside the payload. A failed upload shows an error; success is only logged.
    /// </summary>
    private void SaveChecklistInstance(Checklist checklist, bool isAdhocSave = false)
    {
      checklist.ModelId = AssemblyManager.Instance.Id;
      checklist.SessionName = MultiUserGlobals.SessionName;
      if (ExperienceData.Experience != null)
        checklist.ExperienceName = ExperienceData.Experience.Name;

      PrepareChecklistForSave(checklist);
      checklist.ZipData = ZipUtilities.SaveToZipBytes(checklist, "Checklist.xml");
      Task<string> task = Task.Run(() => { return WebClientManager.Instance.UploadChecklistAsync(checklist, checklist.CheckedOutInstanceID, isAdhocSave); });
      string error = task.Result;

      if (!string.IsNullOrEmpty(error))
      {
        // Handle upload failure
        _errorPanelVM.ShowError("Failed to Save Checklist", error, true);
        return;
      }

      Debug.Log("Successfully saved and uploaded checklist to server");
    }

    /// <summary>
    /// Waits for the server; the error string is only logged and nothing is shown to the user.
    /// </summary>
    public void DeleteChecklistInstance(Guid checklistInstanceID)
    {
      Task<string> task = Task.Run(() => { return WebClientManager.Instance.DeleteTemplateInstanceAsync(checklistInstanceID); });
      string error = task.Result;

      Debug.Log(string.Format("Delete for {0}, error = '{1}'", checklistInstanceID, error));
    }

    /// <summary>
    /// Captures the view, then has the checklist store the component instance IDs of every step's
    /// linked parts.
    /// </summary>
    public void PrepareChecklistForSave(Checklist checklist)
    {
      CapturePositionsForChecklist(checklist);
      checklist.SaveAllStepsLinkedPartComponentInstanceIDs();
    }

    /// <summary>
    /// Stores gaze hit point, eye position and eye rotation in the assembly root's local space.
    /// Example: with the root turned 90° about Y and the eye also facing 90° about Y, Inverse(root)
    /// * eye is identity, so UserRotation is stored as (0,0,0).
    /// </summary>
    private void CapturePositionsForChecklist(Checklist checklist)
    {
      Transform eyeTransform = BaseGazeManager.Instance.FPSCamera.transform;

      Transform parent = null;

      // parent starts null, so the assembly root is always used here.
      if (parent == null)
        parent = AssemblyManager.Instance.Root.transform;

      /// Local model position
      Vector3 modelPos = parent.InverseTransformPoint(BaseGazeManager.Instance.Hit.point);

      /// Local user position
      Vector3 userPos = parent.InverseTransformPoint(eyeTransform.position);

      /// Local user rotation
      Vector3 userRot = (Quaternion.Inverse(parent.rotation) * eyeTransform.rotation).eulerAngles;

      // Set the positions for use later
      checklist.UserPosition = userPos.ToFullString();
      // All three values are written through ToFullString.
      checklist.UserRotation = userRot.ToFullString();
      checklist.ModelPosition = modelPos.ToFullString();
    }

  
    #endregion

    #region Loading / Late User Join

    /// <summary>
    /// Starts a background parse that fills _loadChecklistFile, then shows the panel with progress.
    /// Template loads are passed as first checkouts (true); instance loads reopen a saved instance
    /// (false).
    /// </summary>
    private void LoadChecklist(string checklistFileFullPath, bool isInstanceLoad)
    {
      _loadChecklistFile = new LoadChecklistFile();
      _loadChecklistFile.IsInstanceLoad = isInstanceLoad;
      _checklistTallafenFileLoader = new ExperienceFileLoaded(_loadChecklistFile, false, checklistFileFullPath);
      _checklistTallafenFileLoader.LoadInBackground();

      _checklistsPanel.SetPanelIsShowing(true);
      _progressPanelVM.ShowProgress("Checking out Checklist...", null, true);
      StartCoroutine(MonitorChecklistLoad(OnChecklistLoadCompleted, !isInstanceLoad));
    }

    /// <summary>
    /// Polls the loader once per frame, updating the progress bar until IsComplete. On error it
    /// shows the error panel; otherwise it calls the completion callback. Either way the loader is
    /// released and progress is set to 1.
    /// </summary>
    private IEnumerator MonitorChecklistLoad(Action<bool> onChecklistLoadedAction, bool isFirstCheckout)
    {
      // Progress bar for loading checklist
      bool hasLoaded = false;

      while (!_checklistTallafenFileLoader.IsComplete)
      {
        _progressPanelVM.SetProgress(_checklistTallafenFileLoader.Progress);
        yield return null;
      }

      if (_checklistTallafenFileLoader.IsError)
      {
        // Replaces any earlier close action with one that does nothing.
        _errorPanelVM.SetCloseAction(() => { return; });
        _errorPanelVM.ShowError("Checklist", _checklistTallafenFileLoader.Error, true);
      }
      else
      {
        hasLoaded = true;
      }

      if (hasLoaded)
        onChecklistLoadedAction.Invoke(isFirstCheckout);

      _checklistTallafenFileLoader = null;
      _progressPanelVM.SetProgress(1f);
    }

    /// <summary>
    /// Leaves ad-hoc mode and adopts the parsed checklist. The name from _currentIdentifier is
    /// applied only when this user picked a template. A host's first checkout then creates a server
    /// instance; other loads reuse an existing one.
    /// </summary>
    private void OnChecklistLoadCompleted(bool isFirstCheckout)
    {
      SetAdhocMode(false);
      _isFirstCheckout = isFirstCheckout;
      _currentChecklist = _loadChecklistFile.ChecklistDefinition;

      if (_currentIdentifier != null)
        _currentChecklist.InitialiseAsHost(_currentIdentifier.Name);
      else
        _currentChecklist.Initialise();

      // The overview appears only if the server instance was created; it is shown in new-instance
      // mode.
      if (isFirstCheckout && _isHost)
      {
        if (CheckoutChecklistInstance(_currentIdentifier, _currentChecklist))
          DisplayChecklistOverview(_currentChecklist, true);
      }
      else
      {
        // A reopening host copies the chosen instance id so later saves and deletes target that
        // instance.
        if (_isHost)
          _currentChecklist.CheckedOutInstanceID = _currentInstanceIdentifier.Id;
        DisplayChecklistOverview(_currentChecklist, false);

        // Buffered late-join actions are replayed only after the checklist they change exists.
        if (!_isHost && _hasUnappliedLateJoinActions == true)
          ApplyLateUserJoinActions();
      }

      _checklistStepPanel.ResetInterface();

      // Stored part ids cannot be resolved into components until the production layout has loaded.
      StartCoroutine(GetSelectedPartsWhenLayoutLoadComplete());
    }

    private void OnNewComponentInstanceAdded(int componentInstance)
    {
      // Ignored while no checklist is open.
      if (_currentChecklist != null)
        _currentChecklist.NotifyComponentInstanceAvailable(componentInstance);
    }

    private IEnumerator GetSelectedPartsWhenLayoutLoadComplete()
    {
      // Checked once per frame until the layout reports it has loaded.
      yield return new WaitUntil(() =>
      {
        return ProductionLayoutManager.Instance.HasLayoutLoaded;
      });

      _currentChecklist.LinkAllStepsComponentInstancesFromIDs();
    }

    /// <summary>
    /// Replays buffered messages through the same receive handlers a connected user runs. For
    /// example, a stored add at index 2 followed by a summary for step 2 works because the add
    /// inserts a default step first and the summary's index check then passes. The buffers
    /// themselves are kept; they are emptied only when a close message arrives.
    /// </summary>
    private void ApplyLateUserJoinActions()
    {
      // Add / remove steps first
      if (_lateUserJoinChecklistStepAddCommands != null)
      {
        foreach (KeyValuePair<ChecklistModificationType, int> lateAdd in _lateUserJoinChecklistStepAddCommands)
        {
          // Key is the message type and Value the step index; add and remove carry no content.
          NetworkReceiveChecklistStepModify(lateAdd.Value, (int)lateAdd.Key, "");
        }
      }

      // Modifications to each step second
      if (_lateUserJoinChecklistModifications != null)
      {
        // NotifyStepAdded and NotifyStepRemoved inside these handlers send nothing, because this
        // user is not host.
        foreach (KeyValuePair<int, Dictionary<int, string>> lateStepMods in _lateUserJoinChecklistModifications)
        {
          foreach (KeyValuePair<int, string> lateMod in lateStepMods.Value)
          {
            NetworkReceiveChecklistStepModify(lateStepMods.Key, lateMod.Key, lateMod.Value);
          }
        }
      }

      // Finally display the correct step (if relevant)
      NetworkReceiveChecklistStepChange(_lateUserJoinChecklistStep);

      // Clear state
      _hasUnappliedLateJoinActions = false;
    }

    #endregion

    /// <summary>
    /// Reads _currentIdentifier rather than the identifier argument and asks the server to create
    /// an instance for this session. The call counts as success when the error is empty or a
    /// non-empty GUID came back. On success it stores the GUID on the checklist; on failure it
    /// shows an error and returns false.
    /// </summary>
    private bool CheckoutChecklistInstance(ChecklistIdentifier identifier, Checklist checklist)
    {
      Task<(Guid, string)> task = Task.Run(() => 
      {
        return WebClientManager.Instance.CheckoutNewTemplateInstanceAsync(_currentIdentifier.Id, 
          _currentIdentifier.Name, _currentIdentifier.Description, MultiUserGlobals.SessionName);
      });
      (Guid checkedOutGUID, string error) = task.Result;

      if (string.IsNullOrEmpty(error) || checkedOutGUID != Guid.Empty)
      {
        checklist.CheckedOutInstanceID = checkedOutGUID;
        Debug.Log("Successfully checked out checklist, checked out with InstanceID = " + checklist.CheckedOutInstanceID);
        return true;
      }

      // Failure creating a new instance, just display error
      _errorPanelVM.ShowError("Failed to Checkout Checklist", error, true);
      return false;
    }

    /// <summary>
    /// Compares lower-cased names, so "Line A" clashes with an existing "line a" and returns false.
    /// Each call makes a blocking instance request for the current template, or for ad-hoc
    /// instances when none is selected.
    /// </summary>
    public bool CheckNewInstanceNameIsUnique(string newInstanceName)
    {
      newInstanceName = newInstanceName.ToLower();
      foreach (ChecklistInstanceIdentifier instanceMetadata in GetChecklistInstanceIdentifiersForChecklist(_currentIdentifier))
      {
        if (newInstanceName == instanceMetadata.Name.ToLower())
          return false;
      }
      return true;
    }

    #region Displaying Interface State

    /// <summary>
    /// Switches state first, so the panel is active when it receives the list.
    /// </summary>
    private void DisplayChecklistIdentifiersSelection(List<ChecklistIdentifier> identifiersToShow)
    {
      SetInterfaceState(ChecklistInterfaceState.SelectChecklistIdentifier);
      _checklistIdentifierSelectionPanel.DisplayChecklistIdentifiers(identifiersToShow);
    }

    private void DisplayChecklistInstancesSelection(List<ChecklistInstanceIdentifier> instanceIdentifiersToShow)
    {
      // With no instances the interface state is left unchanged and only an error is shown.
      if (instanceIdentifiersToShow.Count > 0)
      {
        SetInterfaceState(ChecklistInterfaceState.SelectChecklistInstance);
        _checklistInstanceSelectionPanel.DisplayChecklistInstances(instanceIdentifiersToShow);
      }
      else
      {
        _errorPanelVM.ShowError("No Instances Found", "No Instances of the selected Checklist were found. Checkout a new Instance to view and modify this Checklist", true);
      }
    }

    /// <summary>
    /// isHostNewInstance is true only after a host's first checkout.
    /// </summary>
    private void DisplayChecklistOverview(Checklist checklist, bool isHostNewInstance)
    {
      SetInterfaceState(ChecklistInterfaceState.ChecklistOverview);
      _checklistOverviewPanel.DisplayOverview(checklist, isHostNewInstance);
    }

    /// <summary>
    /// The panel gets the step's position found by reference search, while the network message
    /// carries the step's own StepIndex. The send is skipped unless this user is presenter, so
    /// receiving users do not echo it.
    /// </summary>
    public void DisplayChecklistStepDetails(ChecklistStep step)
    {
      SetInterfaceState(ChecklistInterfaceState.StepDetails);
      int stepIndex = GetStepIndex(step);
      _checklistStepPanel.DisplayChecklist(_currentChecklist, stepIndex);
      NetworkSendChecklistStepChanged(step.StepIndex);
    }

    /// <summary>
    /// Hides all four panels and the pin toggle and turns both toggles off, then enables only what
    /// the new state needs. NoHostChecklist shows no panel at all. The event fires after the
    /// interface is updated.
    /// </summary>
    private void SetInterfaceState(ChecklistInterfaceState newInterfaceState)
    {
      _currentInterfaceState = newInterfaceState;

      _checklistIdentifierSelectionPanel.gameObject.SetActive(false);
      _checklistInstanceSelectionPanel.gameObject.SetActive(false);
      _checklistOverviewPanel.gameObject.SetActive(false);
      _checklistStepPanel.gameObject.SetActive(false);
      _pinToggle.gameObject.SetActive(false);

      // Pin toggle off
      _pinToggle.SetToggleState(false, false);
      _partSelectToggle.SetToggleState(false, false);

      switch (_currentInterfaceState)
      {
        case ChecklistInterfaceState.SelectChecklistIdentifier:
          _backButton.gameObject.SetActive(false);
          _checklistIdentifierSelectionPanel.gameObject.SetActive(true);
          _titleText.text = "Available Checklists";
          break;

        case ChecklistInterfaceState.SelectChecklistInstance:
          _backButton.gameObject.SetActive(_isHost);
          _checklistInstanceSelectionPanel.gameObject.SetActive(true);
          _titleText.text = "Saved Checklists";
          break;

        case ChecklistInterfaceState.ChecklistOverview:
          _backButton.gameObject.SetActive(_isHost);
          _checklistOverviewPanel.gameObject.SetActive(true);
          _titleText.text = "Checklist Overview";
          break;

        case ChecklistInterfaceState.StepDetails:
          _backButton.gameObject.SetActive(_isHost);
          _checklistStepPanel.gameObject.SetActive(true);
          _pinToggle.gameObject.SetActive(_isHost);
          _titleText.text = "Step Details";
          break;

        case ChecklistInterfaceState.NoHostChecklist:
          _backButton.gameObject.SetActive(false);
          _pinToggle.gameObject.SetActive(false);
          _titleText.text = "Checklists";
          break;
      }

      if (InterfaceStateChanged != null)
        InterfaceStateChanged(newInterfaceState);
    }

    #endregion

    #region Toggles

    /// <summary>
    /// Host layouts mode shows pins and client mode hides them; model selection changes nothing.
    /// Any other mode destroys this object, since the checklist belongs to the loaded model.
    /// </summary>
    private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
      switch (newMenuMode)
      {
        case InteractionMenuMode.MultiUserHostLayouts:
          _pinManager.SetPinActiveStates(true);
          break;

        case InteractionMenuMode.MultiUserClient:
          _pinManager.SetPinActiveStates(false);
          break;

        case InteractionMenuMode.SelectModel:
          break;

        default:
          // destroy this Checklist if we stop this mode, as we can not load this checklists on another model possibly (at least not in the
          // current implementation) - this could be modified in future to handle this case
          if(this != null && gameObject != null)
            Destroy(gameObject);
          break;
      }
    }

    /// <summary>
    /// Re-applies the current menu mode, for example after this component is created while a mode
    /// is already active.
    /// </summary>
    public void RefreshMenuModeUnderstanding()
    {
      OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);
    }

    /// <summary>
    /// Example: a non-host with hostIsViewingChecklist false sees the blocking panel. A host never
    /// sees it, and content is interactable only for the host whatever the argument.
    /// </summary>
    private void SetHostIsViewingChecklistState(bool hostIsViewingChecklist)
    {
      _hostIsViewingChecklist = hostIsViewingChecklist;
      _hostNotViewingChecklistBlockingPanel.SetActive(!_isHost && !hostIsViewingChecklist);
      _panelContentAreaCanvasGroup.interactable = _isHost;
    }

    #endregion

    #region User Processed Actions

    /// <summary>
    /// Step details return to the overview and broadcast -1, which receivers show as the overview.
    /// From the overview, ExitChecklist decides whether to save first.
    /// </summary>
    public void OnBackButtonPressed()
    {
      switch (_currentInterfaceState)
      {
        case ChecklistInterfaceState.SelectChecklistInstance:
          _checklistIdentifierSelectionPanel.OnReturnFromChecklistOverview(false);
          SetInterfaceState(ChecklistInterfaceState.SelectChecklistIdentifier);
          break;

        case ChecklistInterfaceState.ChecklistOverview:
          ExitChecklist();
          break;

        case ChecklistInterfaceState.StepDetails:
          _checklistOverviewPanel.OnReturnFromStepDetails();
          SetInterfaceState(ChecklistInterfaceState.ChecklistOverview);
          NetworkSendChecklistStepChanged(-1);
          break;

        default:
          Debug.LogError("Back button pressed with no state to return to");
          break;
      }
    }

    public void ChecklistIdentifierSelected(ChecklistIdentifier identifier)
    {
      Debug.LogFormat("{0} Checklist selected with ID = {1}", identifier.Name, identifier.Id);
      // Stored before the dialog so both of its callbacks use this template.
      _currentIdentifier = identifier;
      _openChecklistQDVM.Show("Do you want to start a new Checklist, or open a previously saved Checklist?", QuestionDialogViewModel.Buttons.All,
        ProgressToChecklistOverview, () => { DisplayChecklistInstancesSelection(GetChecklistInstanceIdentifiersForChecklist(_currentIdentifier)); });
      _openChecklistQDVM.SetTitleText(identifier.Name);
    }

    private void ProgressToChecklistOverview()
    {
      // false marks a template load, so the file is requested by template id.
      AcquireChecklistFile(false, _currentIdentifier.Id);
    }

    /// <summary>
    /// If the overview demands a new name, the instance is deleted without asking. A first checkout
    /// offers save or delete, so an unsaved new instance is removed from the server. A reopened
    /// instance offers save or simply leave. Requires an open checklist.
    /// </summary>
    public void ExitChecklist(bool isChangeHostIntercept = false)
    {
      bool isModified = _currentChecklist.GetChecklistModifiedStatus();
      Debug.LogWarning("Exiting out of Checklist - ChecklistModified = " + isModified);
      Debug.LogWarning("Exiting out of Checklist - IsFirstCheckout = " + _isFirstCheckout);

      string changeHostMessage = "All unsaved changes to this Checklist will be lost when changing Presenter. Do you want to Save this Checklist?";

      if (_checklistOverviewPanel.ChecklistNewNameRequired)
      {
        DeleteChecklistInstanceAndReturn();
      }
      else if (_isFirstCheckout)
      {
        _saveChecklistQDVM.Show((isChangeHostIntercept) ? changeHostMessage : "Do you want to save this Checklist to the server?",
          QuestionDialogViewModel.Buttons.All, SaveChecklistAndReturn, DeleteChecklistInstanceAndReturn);
      }
      else
      {
        _saveChecklistQDVM.Show((isChangeHostIntercept) ? changeHostMessage : "Do you want to save the changes to this Checklist?",
          QuestionDialogViewModel.Buttons.All, SaveChecklistAndReturn, () => { ReturnToChecklistSelection(false); });
      }
    }

    public void SaveChecklistAndReturn()
    {
      // Ad-hoc checklists are always uploaded with the ad-hoc flag. Others are uploaded only when
      // modified or newly checked out, and all paths then return to selection.
      if (IsAdhocCreationMode)
        SaveChecklistInstance(_currentChecklist, isAdhocSave: true);
      else if (IsAdhocCreationMode || _currentChecklist.GetChecklistModifiedStatus() == true || _isFirstCheckout)
        SaveChecklistInstance(_currentChecklist);

      ReturnToChecklistSelection(false);
    }

    public void DeleteChecklistInstanceAndReturn()
    {
      // Removes the checked-out server instance before leaving.
      DeleteChecklistInstance(_currentChecklist.CheckedOutInstanceID);
      ReturnToChecklistSelection(false);
    }

    public void DiscardChangesAndReturn()
    {
      ReturnToChecklistSelection(false);
    }

    /// <summary>
    /// Clears the open checklist and broadcasts a close message; only a presenter actually sends
    /// it.
    /// </summary>
    public void ReturnToChecklistSelection(bool refreshChecklistSelection)
    {
      _checklistIdentifierSelectionPanel.OnReturnFromChecklistOverview(refreshChecklistSelection);
      SetInterfaceState(ChecklistInterfaceState.SelectChecklistIdentifier);
      _currentChecklist = null;
      NetworkSendChecklistDestroy();
    }

    public bool HasUnsavedChecklist()
    {
      // False when nothing is open.
      return _currentChecklist != null && _currentChecklist.GetChecklistModifiedStatus();
    }

    #endregion

    #region Events

    /// <summary>
    /// The Notify methods share one pattern: raise the local event, then send to the network only
    /// when this user is host.
    /// </summary>
    public void NotifyCurrentStepChanged(ChecklistStep newCurrentStep)
    {
      if (CurrentStepChanged != null)
        CurrentStepChanged(newCurrentStep);

      if (_isHost)
        NetworkSendChecklistStepChanged(newCurrentStep.StepIndex);
    }

    /// <summary>
    /// modificationType decides which field of the step or checklist is sent as content.
    /// </summary>
    public void NotifyStepEdited(ChecklistStep editedStep, ChecklistModificationType modificationType)
    {
      if (StepEdited != null)
        StepEdited(editedStep);

      if (_isHost)
        NetworkSendChecklistStepModified(editedStep, modificationType);
    }

    /// <summary>
    /// Sends the step's StepIndex; receivers insert a default step there.
    /// </summary>
    public void NotifyStepAdded(ChecklistStep newStep)
    {
      if (StepAdded != null)
        StepAdded(newStep);

      if (_isHost)
        NetworkSendChecklistStepAdded(newStep.StepIndex);
    }

    /// <summary>
    /// The index is passed in because the step is already gone from the list.
    /// </summary>
    public void NotifyStepRemoved(int removedIndex)
    {
      if (StepRemoved != null)
        StepRemoved();

      if (_isHost)
        NetworkSendChecklistStepRemoved(removedIndex);
    }

    public void NotifyChecklistNameEdited()
    {
      Debug.LogWarning("In ChecklistsManager, ChecklistNameEdited, with name = " + _currentChecklist.Name);
      // The content is read from the current checklist when the message is built.
      if (_isHost)
        NetworkSendChecklistNameModified(_currentChecklist.Name);
    }

    public void NotifyChecklistSummaryEdited()
    {
      Debug.LogWarning("In ChecklistsManager, ChecklistSummaryEdited, with summary = " + _currentChecklist.Summary);
      if (_isHost)
        NetworkSendChecklistSummaryModified(_currentChecklist.Summary);
    }

    public void NotifyChecklistDescriptionEdited()
    {
      Debug.LogWarning("In ChecklistsManager, ChecklistDescriptionEdited, with description = " + _currentChecklist.Description);
      if (_isHost)
        NetworkSendChecklistDescriptionModified(_currentChecklist.Description);
    }

    public void NotifyLayoutsModelRemoved(ComponentInstance component)
    {
      // Ignored for non-hosts and when no checklist is open.
      if (_isHost && _currentChecklist != null)
        _partSelectManager.OnLayoutsModelRemoved(component);
    }

    #endregion

    #region Pinning

    public void SetInPinMode(bool inPinMode)
    {
      _pinManager.SetPlacementModeActive(inPinMode);
    }

    #endregion

    #region Part Selection

    public void SetInPartSelectMode(bool inPartSelectMode)
    {
      _partSelectManager.SetPartSelectModeActive(inPartSelectMode);
    }

    #endregion

    #region Panel Events

    public void ChecklistInstanceIdentifierSelected(ChecklistInstanceIdentifier instanceIdentifier)
    {
      // Stored before loading so OnChecklistLoadCompleted can copy its Id on a host.
      _currentInstanceIdentifier = instanceIdentifier;
      AcquireChecklistFile(true, instanceIdentifier.Id);
    }

    #endregion

    #region Checklist Step Navigation

    /// <summary>
    /// Linear search by reference; returns -1 when the step is not in the current checklist.
    /// </summary>
    public int GetStepIndex(ChecklistStep step)
    {
      for (int i = 0; i < _currentChecklist.Steps.Count; i++)
      {
        if (_currentChecklist.Steps[i] == step)
          return i;
      }
      return -1;
    }

    #endregion

    #region Step Status Colours

    public StepStatusIndicatorSettings GetStepIndicatorSettings(StepStatus status)
    {
      // Any value not listed falls through to the undefined settings.
      switch (status)
      {
        case StepStatus.Green:
          return _settingsGreen;
        case StepStatus.Orange:
          return _settingsOrange;
        case StepStatus.Red:
          return _settingsRed;
        default:
        case StepStatus.Undefined:
          return _settingsUndefined;
      }
    }

    #endregion

    #region Checklist modification functions

    /// <summary>
    /// Default for Adhoc checklist steps
    /// </summary>
    public ChecklistStep GetDefaultAdhocStep()
    {
      // Also used for steps added over the network; they start as default steps and are filled in
      // by later modify messages.
      ChecklistStep newStep = new ChecklistStep();
      newStep.InitialiseAsAdhoc(_currentChecklist);
      return newStep;
    }

    public void AddNewStepAtEnd(ChecklistStep step)
    {
      // Inserting at Count appends.
      AddNewStepAtIndex(step, _currentChecklist.Steps.Count);
    }

    public void AddNewStepAtIndex(ChecklistStep step, int stepIndex)
    {
      // List.Insert throws for an index above Count; the receive path range-checks first.
      _currentChecklist.Steps.Insert(stepIndex, step);

      NotifyStepAdded(step);
    }

    public void RemoveStepAtIndex(int index)
    {
      // An out-of-range index is logged instead of throwing.
      if (index >= 0 && index < _currentChecklist.Steps.Count)
      {
        _currentChecklist.Steps.RemoveAt(index);
        NotifyStepRemoved(index);
      }
      else
      {
        Debug.LogError("Can not remove step at index: " + index);
      }
    }

    #endregion

    #region Netcode / Late User Join Integration

    /// <summary>
    /// Called when being changed to presenter or no longer a presenter - latter is not a state the user will ever really see though since this will
    /// be promptly followed by a responder assignment or the user is destroyed at the end of the session, etc.
    /// </summary>
    private void OnPresenterStateChanged(bool isHost)
    {
      // Check if is no longer a host, but was a host
      if (_isHost && !isHost)
      {
        // On losing the host role, dictation and both question dialogs are cancelled before
        // _isHost changes.
        _checklistStepPanel.CancelDictation();
        _openChecklistQDVM.Cancel();
        _saveChecklistQDVM.Cancel();
      }

      _isHost = isHost;
      _backButton.gameObject.SetActive(isHost);

      if (HostStatusChanged != null)
        HostStatusChanged(isHost);

      // A new host drops any checklist mirrored from the previous host and returns to a refreshed
      // template list, which also broadcasts a close to the others.
      if (isHost)
      {
        _currentChecklist = null;
        SetHostIsViewingChecklistState(true);
        ReturnToChecklistSelection(true);
      }
    }

    // network actions

    private void NetworkSendChecklistDestroy()
    {
      // Send empty ID across network
      NetworkSendChecklistLoad(false, Guid.Empty);
    }

    /// <summary>
    /// Sent only when MultiUserManager reports this user as presenter and a listener exists; the
    /// GUID travels as a string.
    /// </summary>
    private void NetworkSendChecklistLoad(bool isInstanceLoad, Guid checklistID)
    {
      if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter && _actionListener != null)
        _actionListener.ChecklistLoad(isInstanceLoad, checklistID.ToString());
    }

    /// <summary>
    /// Same presenter gate, so a receiving user showing a step never rebroadcasts it.
    /// </summary>
    private void NetworkSendChecklistStepChanged(int stepIndex)
    {
      if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter && _actionListener != null)
      {
        Debug.LogWarningFormat("In NetworkSendChecklistStepChanged with stepIndex = {0}", stepIndex);
        _actionListener.ChecklistStepChanged(stepIndex);
      }
    }

    /// <summary>
    /// Turns a change into a content string. Checklist-level changes read the current checklist and
    /// go out with index -1. Step status is sent as its enum int. Pins and linked parts use the
    /// step's CSV helpers. Add and remove return without sending. There is no presenter check here;
    /// callers gate on _isHost.
    /// </summary>
    private void NetworkSendChecklistStepModified(ChecklistStep step, ChecklistModificationType modificationType)
    {
      Debug.LogWarning("In NetworkSendChecklistStepModified with modificationType = " + modificationType);
      string modificationContent;

      switch (modificationType)
      {
        case ChecklistModificationType.ChecklistNameChanged:
          modificationContent = _currentChecklist.Name;
          break;
        case ChecklistModificationType.ChecklistSummaryChanged:
          modificationContent = _currentChecklist.Summary;
          break;
        case ChecklistModificationType.ChecklistDescriptionChanged:
          modificationContent = _currentChecklist.Description;
          break;
        case ChecklistModificationType.StepStatus:
          // Received back by int.TryParse plus an Enum.IsDefined check.
          modificationContent = ((int)step.StepStatus).ToString();
          break;
        case ChecklistModificationType.StepSummary:
          modificationContent = step.Summary;
          break;
        case ChecklistModificationType.StepDescription:
          modificationContent = step.Description;
          break;
        case ChecklistModificationType.StepPinTransform:
          modificationContent = step.GetPinTransformCSVString();
          break;
        case ChecklistModificationType.StepTextComment:
          modificationContent = step.Comment;
          break;
        case ChecklistModificationType.StepLinkedSessionComment:
          modificationContent = step.AttachedSessionCommentGUID;
          break;
        case ChecklistModificationType.StepLinkedPartsChanged:
          modificationContent = step.GetHighlightedPartsInstanceIDCSVString();
          break;

        // the following two cases should never reach this point since they are combined with other action methods, but just in case
        case ChecklistModificationType.ChecklistStepAdded:
        case ChecklistModificationType.ChecklistStepRemoved:
        default:
          Debug.LogWarning("In NetworkSendChecklistStepModified, received step modification that will not be networked");
          return;
      }

      if (_actionListener != null)
      {
        _actionListener.ChecklistStepModify((step != null) ? step.StepIndex : -1, (int)modificationType, modificationContent);
      }
      else
      {
        Debug.LogError("Action listener is null");
      }
    }

    private void NetworkSendChecklistStepAdded(int stepIndex)
    {
      if (_actionListener != null)
      {
        // Add and remove carry no content.
        _actionListener.ChecklistStepModify(stepIndex, (int)ChecklistModificationType.ChecklistStepAdded, string.Empty);
      }
    }

    private void NetworkSendChecklistStepRemoved(int stepIndex)
    {
      if (_actionListener != null)
      {
        _actionListener.ChecklistStepModify(stepIndex, (int)ChecklistModificationType.ChecklistStepRemoved, string.Empty); // filler content
      }
    }

    private void NetworkSendChecklistNameModified(string newName)
    {
      NetworkSendChecklistStepModified(null, ChecklistModificationType.ChecklistNameChanged);
    }

    private void NetworkSendChecklistSummaryModified(string newSummary)
    {
      NetworkSendChecklistStepModified(null, ChecklistModificationType.ChecklistSummaryChanged);
    }

    private void NetworkSendChecklistDescriptionModified(string newDescription)
    {
      NetworkSendChecklistStepModified(null, ChecklistModificationType.ChecklistDescriptionChanged);
    }

    //
    // Used by client or by late user join
    // 

    public void NetworkReceiveChecklistLoad(bool isInstanceLoad, string checklistID)
    {
      // An unparseable id is only logged. Guid.Empty with an instance load starts ad-hoc mode.
      // Guid.Empty without one closes the checklist and clears the late-join buffers. Any other id
      // loads that checklist.
      Guid checklist = Guid.Empty;
      if (Guid.TryParse(checklistID, out checklist))
      {
        if (checklist == Guid.Empty)
        {
          // Handle empty checklist guid - close/clear checklists - and switch back to step selection
          if (isInstanceLoad)
          {
            // Start hid the panel, and ad-hoc mode loads no file that would show it.
            _checklistsPanel.SetPanelIsShowing(true);
            SetHostIsViewingChecklistState(true);
            EnterAdhocCreationMode();
          }
          else
          {
            _currentChecklist = null;
            // The buffered messages belonged to the checklist that just closed.
            _lateUserJoinChecklistStepAddCommands.Clear();
            _lateUserJoinChecklistModifications.Clear();
            SetHostIsViewingChecklistState(false);
            SetInterfaceState(ChecklistInterfaceState.NoHostChecklist);
          }
        }
        else
        {
          // this is super important - because the RequestTemplate method is synchronous at the moment, it will do
          // the download then return after the checklist file has been found in the cache folder - if the method is async
          // then we would instead want to show a downloading... progess bar and push this code to the download callback - annoying
          _checklistsPanel.SetPanelIsShowing(false);
          SetHostIsViewingChecklistState(true);
          this.AcquireChecklistFile(isInstanceLoad, checklist);
        }
      }
      else
      {
        Debug.LogError("In NetworkReceiveChecklistLoad, received checklistID string that can not be parsed as a GUID");
      }
    }

    /// <summary>
    /// Example: with 3 steps, index 3 is ignored, index 1 shows the second step and -1 shows the
    /// overview. Requires an open checklist.
    /// </summary>
    public void NetworkReceiveChecklistStepChange(int stepIndex)
    {
      if (stepIndex >= _currentChecklist.Steps.Count)
      {
        Debug.LogError("Recieved Step Change index which is greater than number of steps, ignoring now, but will change when step is added");
        return;
      }

      if (stepIndex >= 0)
      {
        DisplayChecklistStepDetails(_currentChecklist.Steps[stepIndex]);
      }
      else
      {
        DisplayChecklistOverview(_currentChecklist, false);
      }
    }

    /// <summary>
    /// Dispatches on the type as int. Content is parsed as an int up front, but only the step
    /// status case uses it. Step-level cases check the index first and then call the matching
    /// setter on that step.
    /// </summary>
    public void NetworkReceiveChecklistStepModify(int stepIndex, int modificationType, string modificationContent)
    {
      int modificationContentInt = -1;
      bool canParseInt = int.TryParse(modificationContent, out modificationContentInt);

      switch ((ChecklistModificationType)modificationType)
      {
        case ChecklistModificationType.ChecklistNameChanged:
          Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Name Changed to " + modificationContent);
          _currentChecklist.SetName(modificationContent);
          _checklistOverviewPanel.RefreshTextDisplays();
          break;

        case ChecklistModificationType.ChecklistSummaryChanged:
          Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Summary Changed to " + modificationContent);
          _currentChecklist.SetSummary(modificationContent);
          _checklistOverviewPanel.RefreshTextDisplays();
          break;

        case ChecklistModificationType.ChecklistDescriptionChanged:
          Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Description Changed to " + modificationContent);
          _currentChecklist.SetDescription(modificationContent);
          _checklistOverviewPanel.RefreshTextDisplays();
          break;

        case ChecklistModificationType.ChecklistStepAdded:
          Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Step Added at index " + stepIndex);
          // The upper bound is inclusive so a step can be appended: with 4 steps, index 4 appends
          // and 5 is rejected.
          if (stepIndex >= 0 && stepIndex <= _currentChecklist.Steps.Count)
            AddNewStepAtIndex(this.GetDefaultAdhocStep(), stepIndex);
          else
            Debug.LogError("In NetworkReceiveChecklistStepModify, received step add index out of range: " + stepIndex);
          break;

        case ChecklistModificationType.ChecklistStepRemoved:
          Debug.LogWarning("In NetworkReceiveChecklistStepModify, Got Checklist Step Removed at index " + stepIndex);
          // RemoveStepAtIndex does its own range check.
          RemoveStepAtIndex(stepIndex);
          break;

        case ChecklistModificationType.StepStatus:
          if (canParseInt && IsReceivedStepIndexInRange(stepIndex))
          {
            // Rejects ints that match no StepStatus member.
            if (Enum.IsDefined(typeof(StepStatus), modificationContentInt))
              _currentChecklist.Steps[stepIndex].SetStepStatus((StepStatus)modificationContentInt);
            else
              Debug.LogError("In NetworkReceiveChecklistStepModify, received step status int that is not a valid StepStatus enum");
            break;
          }
          break;

        case ChecklistModificationType.StepSummary:
          if (IsReceivedStepIndexInRange(stepIndex))
            _currentChecklist.Steps[stepIndex].SetSummary(modificationContent);
          break;

        case ChecklistModificationType.StepDescription:
          if (IsReceivedStepIndexInRange(stepIndex))
            _currentChecklist.Steps[stepIndex].SetDescription(modificationContent);
          break;

        case ChecklistModificationType.StepTextComment:
          if (IsReceivedStepIndexInRange(stepIndex))
            _currentChecklist.Steps[stepIndex].SetComment(modificationContent);
          break;

        case ChecklistModificationType.StepLinkedSessionComment:
          Guid commentGUID = Guid.Empty;
          // Stored in the Guid's standard string form whatever form it arrived in.
          if (Guid.TryParse(modificationContent, out commentGUID) && IsReceivedStepIndexInRange(stepIndex))
          {
            _currentChecklist.Steps[stepIndex].SetAttachedSessionCommentGUID(commentGUID.ToString());
            break;
          }
          break;

        case ChecklistModificationType.StepPinTransform:
          if (IsReceivedStepIndexInRange(stepIndex))
            _currentChecklist.Steps[stepIndex].SetPinTransformFromCSVString(modificationContent);
          break;

        case ChecklistModificationType.StepLinkedPartsChanged:
          if (IsReceivedStepIndexInRange(stepIndex))
            _currentChecklist.Steps[stepIndex].SetLinkedPartsByInstanceIDCSVString(modificationContent);
          break;

        default:
          // Reached by any int that matches no modification type.
          Debug.LogError("In NetworkReceiveChecklistStepModify, received unknown ChecklistModificationType with int value " + modificationType);
          break;
      }
    }

    private bool IsReceivedStepIndexInRange(int stepIndex)
    {
      // Valid indices are 0 to Count-1; anything else is logged and the change skipped.
      if (stepIndex >= 0 && stepIndex < _currentChecklist.Steps.Count)
        return true;

      Debug.LogError("In NetworkReceiveChecklistStepModify, received step index out of range: " + stepIndex);
      return false;
    }

    public void StoreLateUserJoinChecklistStep(int stepIndex)
    {
      // Overwritten by each message; only the latest step is shown when replayed.
      _lateUserJoinChecklistStep = stepIndex;
    }

    /// <summary>
    /// Add and remove messages are appended in order, duplicates included. Other changes are keyed
    /// by step and type, and the last wins: two summaries "a" then "b" for step 1 leave only "b".
    /// </summary>
    public void StoreLateUserJoinChecklistModification(int stepIndex, int modificationType, string modificationContent)
    {
      ChecklistModificationType type = (ChecklistModificationType)modificationType;

      // Init if needed
      if (_lateUserJoinChecklistStepAddCommands == null)
        _lateUserJoinChecklistStepAddCommands = new List<KeyValuePair<ChecklistModificationType, int>>();
      if (_lateUserJoinChecklistModifications == null)
        _lateUserJoinChecklistModifications = new Dictionary<int, Dictionary<int, string>>();

      if (type == ChecklistModificationType.ChecklistStepAdded ||
        type == ChecklistModificationType.ChecklistStepRemoved)
      {
        _lateUserJoinChecklistStepAddCommands.Add(new KeyValuePair<ChecklistModificationType, int>(type, stepIndex));
      }
      else
      {
        if (!_lateUserJoinChecklistModifications.ContainsKey(stepIndex))
          _lateUserJoinChecklistModifications.Add(stepIndex, new Dictionary<int, string>());

        if (_lateUserJoinChecklistModifications[stepIndex].ContainsKey(modificationType))
        {
          _lateUserJoinChecklistModifications[stepIndex][modificationType] = modificationContent;
        }
        else
        {
          _lateUserJoinChecklistModifications[stepIndex].Add(modificationType, modificationContent);
        }
      }

      // Marks that the buffers must be replayed once a checklist exists.
      _hasUnappliedLateJoinActions = true;
    }

    public void NotifyLateUserJoinComplete()
    {
      // If no checklist has loaded yet, the buffers are replayed by OnChecklistLoadCompleted or
      // EnterAdhocCreationMode instead.
      if (_currentChecklist != null && _hasUnappliedLateJoinActions)
        ApplyLateUserJoinActions();
    }

    #endregion
  }
}
