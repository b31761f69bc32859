using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.Utility;

namespace Solrelia.Waypoints
{
    /// <summary>
    /// Handles the logic of an Assembly's Waypoint definition file (if any exists), including 
    /// loading the Waypoints Experience, modifying a local WaypointDefinition and saving 
    /// the changed experience back to the server
    /// </summary>
    public class WaypointsManager : MonoBehaviour, IWaypointsActionHandler
    {
        #region Constants 

        /// <summary>
        /// Name of the XML entry inside the uploaded zip.
        /// </summary>
        private const string WAYPOINTS_XML_FILENAME = "WaypointsDefinition.xml";
        #endregion

        #region Inspector Assigned
        [SerializeField] private WaypointsPanel _waypointsPanel = null;

        [SerializeField] private GameObject _waypointIndicatorPrefab = null;
        #endregion

        #region Public static
        /// <summary>
        /// Static instance for convenient global access
        /// </summary>
        public static WaypointsManager Instance { get; private set; }
        #endregion

        #region Serialized properties

        /// <summary>
        /// The current Waypoints definition. This gets updated as users move in the 
        /// VR world, or as changes are made to Waypoint definitions via the UI
        /// </summary>
        public WaypointsDefinition WaypointsDefinition => _waypointsDefinition;

        /// <summary>
        /// Indicates if the local user has permission to modify Waypoints. Currently
        /// controlled by a combination of whether or not the local user is a host, and 
        /// if any Override Waypoints are currently being displayed
        /// </summary>
        public bool CanEdit => _isHost && !HasOverrideWaypoints;

        /// <summary>
        /// Indicates whether the in-world waypoint indicators are currently visible
        /// </summary>
        public bool WaypointsVisible => _waypointsVisible;

        /// <summary>
        /// Indicates if Waypoints are available. Initially Undefined until we know if the current Assembly
        /// has Waypoints, then 'HasWaypoints' if it has, 'NoWaypoints' if it hasn't, or ExperienceError if 
        /// there was an error obtaining the experience for some reason
        /// </summary>
        public WaypointsAvailabilityState WaypointsAvailability { get; private set; }

        /// <summary>
        /// If non-null, NOT currently editable and should act as if a different Waypoints file are loaded into Modle
        /// i.e. MasterView and Annotations do not currently work
        /// </summary>
        public List<Waypoint> OverrideWaypoints
        {
            get => _overrideWaypoints;
            set
            {
                _overrideWaypoints = value;
                // Invoke throws when no handler is attached. Initialise subscribes
                // OnHostStatusChanged, so do not set this before Initialise has run. Changing the
                // list does not redraw the indicators by itself.
                CanEditStatusChange.Invoke(CanEdit);
            }
        }

        /// <summary>
        /// If non-null, so editing is currently disabled and temporary waypoint have been given
        /// </summary>
        public bool HasOverrideWaypoints => _overrideWaypoints != null;

        public Action<bool> CanEditStatusChange;
        #endregion

        #region Debug Serialized
        public WaypointIndicator indicatorTest;
        public List<WaypointIndicator> WaypointIndicators;
        #endregion

        #region Private vars
        /// <summary>
        /// With no network client present, the local user is treated as host.
        /// </summary>
        private bool _isHost = true;
        private bool _waypointsVisible = true;

        [SerializeField] private WaypointsDefinition _waypointsDefinition = null;
        private WaypointsDefinition _originalWaypointsDefinitionFromExperience = null;
        private Transform _waypointsParent = null;

        private PlayerManager _playerManager = null;
        private Tallafen.ProductionLayout.ComponentManager _componentManager = null;
        private LoadWaypointsFile _loadWaypointsFile = null;
        private ExperienceFileLoaded _waypointsTallafenFileLoader = null;
        private string[] _waypointStateStringSegments = null;

        private bool _hasInitialised = false;
        private bool _saveSuccessful = false;
        /// <summary>
        /// Reset to the definition's waypoint count on each indicator refresh.
        /// </summary>
        private int newWaypointIndex = 1; //the amount of times the user has added a new waypoint
        private List<Waypoint> _overrideWaypoints = null;

        private IWaypointsActionListener _actionListener = null;
        
        #endregion

        #region Init/destroy

        private void Awake()
        {
            Initialise();
        }

        private void Start()
        {
            // Set initial state to Undefined - UI panel will be disabled until Waypoints are loaded or a
            // WaypointsModel is found on the Model selection panel
            SetWaypointsAvailableState(WaypointsAvailabilityState.Undefined);
        }

        /// <summary>
        /// Need to destroy all Waypoint indicators and clear their references
        /// to the waypoint definitions so A-Frame is 100% cleaned up when
        /// exiting the experience
        /// </summary>
        private void OnDestroy()
        {
            if (WaypointIndicators != null)
            {
                foreach (WaypointIndicator indicator in WaypointIndicators)
                {
                    if (indicator != null && indicator.gameObject != null)
                    {
                        Destroy(indicator.gameObject);
                    }
                }
            }

            if (_waypointsPanel != null && _waypointsPanel.gameObject != null)
            {
                _waypointsPanel.DestroyPanel();
            }

            // Marks the feature as off so the panel is reported unavailable.
            SetWaypointsAvailableState(WaypointsAvailabilityState.FeatureDisabled);

            if(_actionListener != null)
            {
                // Detaches this handler so the listener no longer calls into the destroyed
                // manager.
                _actionListener.SetActionHandler(null);
            }

            if (BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
            }
        }
        #endregion

        #region Initialisation methods

        /// <summary>
        /// Performs common initialisation required before some methods can run.
        /// Should only run through the setup code once.
        /// </summary>
        private void Initialise()
        {
            if (!_hasInitialised)
            {
                // Instance is only assigned here, so another component reading it in its own Awake
                // can see null, depending on Awake order.
                Instance = this;
                // The baseline starts empty, so a Reset before any load yields an empty definition
                // rather than a null.
                _originalWaypointsDefinitionFromExperience = new WaypointsDefinition();
                _loadWaypointsFile = new LoadWaypointsFile();
                _actionListener = ApplicationManager.Instance.WaypointsActionListener;
                if(_actionListener != null)
                {
                    _actionListener.SetActionHandler(this);
                }

                CanEditStatusChange += OnHostStatusChanged;
                if (BaseNetworkClientMain.Instance != null)
                {
                    // The current presenter state is applied once before subscribing, so the
                    // starting host status does not depend on the event firing.
                    OnPresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
                    BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged; ;
                }

                _waypointsPanel.SetPanelIsShowing(false);
                _hasInitialised = true;
            }
        }
        #endregion

        #region Waypoints experience processing methods (post Model selection)

        /// <summary>
        /// Loads any Waypoints experience (if it exists) and loads the relevant file definition from it, 
        /// along with performing basic initialisation to ensure everything downstream functions correctly
        /// </summary>
        private void LoadWaypointsExperience(CADFile waypointsBaseFile, int waypointsTallafenIndex)
        {
            Initialise();

            List<Experience> waypointsExps = new List<Experience>() { waypointsBaseFile.Experiences[waypointsTallafenIndex] };

            _waypointsTallafenFileLoader = new ExperienceFileLoaded(
                _loadWaypointsFile,
                waypointsBaseFile.Id,
                waypointsExps,
                waypointsBaseFile.ModifiedDate,
                true);
            _waypointsTallafenFileLoader.LoadInBackground();

            // Monitor that load, displaying a progress indicator, and finally executing logic based off
            // whether or not that load was successful
            _waypointsPanel.ProgressVM.ShowProgress("Processing Waypoints...");
            // In PanoramicImages mode no monitoring coroutine is started, so this load never
            // reaches OnWaypointsDefinitionLoadComplete. ConvertToWaypoints is called while the
            // background load still runs.
            if (InteractionMenuManager.Instance.InteractionMenuMode == InteractionMenuMode.PanoramicImages)
            {
                PanoramicManager.Instance.ConvertToWaypoints(null);
            }
            else
            {
                StartCoroutine(MonitorWaypointsDefinitionFileLoad());
            }
        }

        /// <summary>
        /// Coroutine that monitors the completion status of a background load of Waypoints data. Loads terminate
        /// on success by calling OnWaypointsDefinitionLoadComplete, or by setting the Slice Available state to Error. 
        /// Cancels are ignored. Progress of the load is mirrored on the progress panel
        /// </summary>
        private IEnumerator MonitorWaypointsDefinitionFileLoad()
        {
            bool hasLoaded = false;
            while (!_waypointsTallafenFileLoader.IsComplete)
            {
                _waypointsPanel.ProgressVM.SetMessage("Processing Waypoints...");
                _waypointsPanel.ProgressVM.SetProgress(_waypointsTallafenFileLoader.Progress);
                yield return null;
            }

            // A cancelled load leaves hasLoaded false, so it also ends in ExperienceError, without
            // an error panel.
            if (!_waypointsTallafenFileLoader.WasCancelled)
            {
                if (_waypointsTallafenFileLoader.IsError)
                {
                    // On error, ExperienceError is set straight away below and again when the
                    // error panel is closed.
                    _waypointsPanel.ErrorVM.SetCloseAction(delegate
                    {
                        SetWaypointsAvailableState(WaypointsAvailabilityState.ExperienceError);
                    });
                    _waypointsPanel.ErrorVM.ShowError("Waypoints", _waypointsTallafenFileLoader.Error, true);
                }
                else
                {
                    hasLoaded = true;
                }
            }

            try
            {
                if (hasLoaded)
                {
                    OnWaypointsDefinitionLoadComplete(_loadWaypointsFile.WaypointsDefinitions);
                }
                else
                {
                    SetWaypointsAvailableState(WaypointsAvailabilityState.ExperienceError);
                }
            }
            finally
            {
                // This runs even if applying the definition throws, so the loader reference is
                // released and progress reaches 1.
                _waypointsTallafenFileLoader = null;
                _waypointsPanel.ProgressVM.SetProgress(1);
            }
            yield break;
        }

        /// <summary>
        /// Callback for when a Waypoint definition file is successfully loaded. In the case of multiple
        /// files (not currently possible) this takes the first one to ensure sanity
        /// </summary>
        private void OnWaypointsDefinitionLoadComplete(List<WaypointsDefinition> loadedDefinition)
        {
            // An empty list throws here. Only the first definition is used.
            _waypointsDefinition = loadedDefinition[0];
            // Initialise runs before the baseline is built, so the baseline comes from the
            // initialised definition.
            _waypointsDefinition.Initialise();
            // This is the baseline that ResetWaypointsExperience rebuilds the working definition
            // from.
            _originalWaypointsDefinitionFromExperience = new WaypointsDefinition(_waypointsDefinition);

            EnsureCorrectWaypointIndicators();
            _waypointsPanel.SetPanelIsShowing(false);
            SetWaypointsAvailableState(WaypointsAvailabilityState.HasExperience);
            // Freshly loaded data matches the baseline, so nothing is unsaved.
            _waypointsPanel.HasUnsavedChanges = false;

            Debug.LogFormat("Obtained waypoints definition with {0} points", _waypointsDefinition.Waypoints.Count);
        }
        #endregion

        #region Waypoints server data network callback methods
        //*************************************
        // Can be called by non-hosts to update their local state
        //*************************************

        /// <summary>
        /// Callback for when a part of the waypoints XML string has been networked from the host
        /// </summary>
        /// <param name="totalSegments">Total number of segments the message has been split into</param>
        /// <param name="segmentIndex">Index of the segment that was received</param>
        /// <param name="xmlSegment">Part of the XML string received</param>
        private void OnWaypointsXMLStringSegmentReceived(int totalSegments, int segmentIndex, string xmlSegment)
        {
            // With totalSegments of 3, indices 0 to 2 are accepted; an index of 3 or -1, or a
            // total of 0, is dropped.
            if (totalSegments <= 0 || segmentIndex < 0 || segmentIndex >= totalSegments)
            {
                Debug.LogWarningFormat("Ignoring waypoints XML segment {0} of {1}: index out of range", segmentIndex, totalSegments);
                return;
            }

            // Segment 0 opens a new message and discards any partial one, so a segment of the same
            // message that arrives before its segment 0 is lost.
            if (segmentIndex == 0)
            {
                _waypointStateStringSegments = new string[totalSegments];
            }

            // A segment is dropped when no message is open, or when its totalSegments differs from
            // the open message's length.
            if (_waypointStateStringSegments == null || _waypointStateStringSegments.Length != totalSegments)
            {
                Debug.LogWarningFormat("Ignoring waypoints XML segment {0} of {1}: no matching message in progress", segmentIndex, totalSegments);
                return;
            }

            _waypointStateStringSegments[segmentIndex] = xmlSegment;
            string combinedString = "";
            bool allDataIn = true;
            // A null slot means that segment has not arrived yet. Empty segments never reach this
            // method because RecieveWaypointsXMLStringSegment drops them. With 3 segments and slot
            // 1 missing, nothing is applied until slot 1 arrives.
            for (int i = 0; i < _waypointStateStringSegments.Length; i++)
            {
                if (_waypointStateStringSegments[i] == null)
                {
                    allDataIn = false;
                }
                else
                {
                    combinedString += _waypointStateStringSegments[i];
                }
            }

            // The buffer is kept after the message is applied. A repeated segment with the same
            // total overwrites its slot, and the whole string is applied again.
            if (allDataIn)
            {
                OnAllWaypointsXMLStringSegmentsReceived(combinedString);
            }
        }

        /// <summary>
        /// Called once all string segments from the host have been obtained
        /// </summary>
        private void OnAllWaypointsXMLStringSegmentsReceived(string waypointsXMLString)
        {
            if (string.IsNullOrEmpty(waypointsXMLString))
            {
                Debug.Log("No Waypoints XML string received");
                return;
            }

            // On a parse failure, the current definition and indicators stay as they were.
            WaypointsDefinition newDefinition = _loadWaypointsFile.GetDefinitionFromXMLString(waypointsXMLString);
            if (newDefinition != null)
            {
                newDefinition.Initialise();
                _waypointsDefinition = newDefinition;

                EnsureCorrectWaypointIndicators();
                // The received definition replaces the working one but not the baseline, so it
                // counts as unsaved.
                _waypointsPanel.HasUnsavedChanges = true;
            }
            else
            {
                Debug.LogError("Got NULL WaypointsDefinition when attempting to convert WaypointsXMLString");
            }
        }

        #endregion

        #region Waypoints saving methods

        /// <summary>
        /// Performs a save of the current Waypoints definition, uploading the new experience
        /// file to the server. This must be done in a background thread, so a Coroutine
        /// is used to wait until that thread has completed before continuing
        /// </summary>
        private IEnumerator MonitorBackgroundSave(Action onSuccess)
        {
            string message = "Saving Waypoints...";

            _waypointsPanel.ProgressVM.ShowProgress(message);
            _waypointsPanel.ProgressVM.SetProgress(0);

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += BackgroundSave;
            worker.RunWorkerCompleted += SaveCompleted;
            // BackgroundSave runs on a worker thread. The coroutine only checks IsBusy once per
            // frame.
            worker.RunWorkerAsync();

            yield return new WaitWhile(() =>
            {
                return worker.IsBusy;
            });

            _waypointsPanel.ProgressVM.SetProgress(1);

            // NotifySave is raised whether or not the save succeeded.
            if (_actionListener != null)
            {
                _actionListener.NotifySave();
            }

            // onSuccess depends on _saveSuccessful, which SaveCompleted writes on both outcomes.
            SaveCompletedCallback(onSuccess);
        }

        /// <summary>
        /// Serialises the current Waypoints definition to XML and saves it to the correct
        /// zip file on the server. This is done in a background worker thread to prevent 
        /// the UI from locking up
        /// </summary>
        private void BackgroundSave(object sender, DoWorkEventArgs e)
        {
            // Serialise the Waypoints definition into zipped bytes ready for upload
            byte[] zipBytes = ZipUtilities.SaveToZipBytes<WaypointsDefinition>(_waypointsDefinition, WAYPOINTS_XML_FILENAME);

            // Zip output of 10 bytes or fewer is treated as a failed serialisation, and nothing is
            // uploaded.
            if (zipBytes != null && zipBytes.Length > 10)
            {
                // .Result blocks this worker thread, not the main thread, until the upload
                // returns.
                SaveExperienceResponse response = Task.Run(() =>
                {
                    return WebClientManager.Instance.ExportWaypointExperienceAsync(
                        AssemblyManager.Instance.Id,
                        zipBytes,
                        true);
                }).Result;

                // The result is a string either way: the error text or the saved experience name.
                if (!string.IsNullOrEmpty(response.error))
                {
                    e.Result = response.error;
                }
                else
                {
                    e.Result = response.experienceName;
                }
            }
            else
            {
                // This text starts with "Error", so SaveCompleted treats it as a failure.
                e.Result = "Error: Failed to create layout data.";
            }
        }

        /// <summary>
        /// Indicates that the WaypointsDefinition file has been saved back to the server.
        /// This method checks to ensure the save was successful before then calling the 
        /// callback after a short delay
        /// </summary>
        private void SaveCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string responseText = e.Error != null ? "Error: " + e.Error.Message : ((string)e.Result);

            // Treated as a failure when NULL or empty
            if (string.IsNullOrEmpty(responseText))
            {
                responseText = "Error: failed to save Waypoints";
            }

            // Success is decided only by whether the text begins with "Error". Any other non-empty
            // text counts as success.
            if (responseText.StartsWith("Error"))
            {
                _saveSuccessful = false;
                _waypointsPanel.ErrorVM.SetCloseAction(null);
                _waypointsPanel.ErrorVM.ShowError("Save Waypoints", responseText, true);
            }
            else
            {
                _saveSuccessful = true;
                _waypointsPanel.HasUnsavedChanges = false;
                // The saved state becomes the new Reset baseline.
                _originalWaypointsDefinitionFromExperience = new WaypointsDefinition(_waypointsDefinition);
            }
        }

        /// <summary>
        /// Callback for the success of saving/deleting the Waypoints layout/waypoint to the server
        /// </summary>
        /// <param name="onSuccess">Callback if the save is performed successfully</param>
        private void SaveCompletedCallback(Action onSuccess)
        {
            // Make sure the AssemblyModelViewModel gets updated with the new updateDate of the Assembly that
            // contains here
            InteractionMenuManager.Instance.SelectModelViewModel.UpdateIndividualCADFile(ApplicationManager.Instance.CurrentBaseCADFile.Id);

            if (_saveSuccessful && onSuccess != null)
            {
                onSuccess.Invoke();
            }
        }
        #endregion

        #region Waypoint visualisation methods

        /// <summary>
        /// Called after a new Waypoints definition has been loaded, either from the server, or
        /// created following a Model selection. Responsible for first ensuring a child object specific to Waypoint
        /// indicators is set up and initialised, and then ensuring the correct number of Waypoint indicators and
        /// view table rows are setup to represent the current Waypoints data correctly
        /// </summary>
        private void EnsureCorrectWaypointIndicators()
        {
            // Ensure a waypoints parent object is set up to parent our waypoints and any
            // related CAD models parent to
            if (_waypointsParent == null)
            {
                // The parent is created once. It goes under the component manager if one was known
                // at that moment, otherwise under this object, and it is never re-parented later.
                _waypointsParent = new GameObject("Waypoints Parent").transform;
                if (_componentManager == null)
                {
                    _waypointsParent.transform.SetParent(transform);
                }
                else
                {
                    _waypointsParent.transform.SetParent(_componentManager.transform);
                }
            }

            if (WaypointIndicators == null)
            {
                WaypointIndicators = new List<WaypointIndicator>();
            }

            List<Waypoint> displayWaypoints = null;
            // While override waypoints are set, they replace the definition's list for both
            // indicators and panel rows.
            if (_overrideWaypoints != null)
            {
                displayWaypoints = _overrideWaypoints;
            } else
            {
                displayWaypoints = _waypointsDefinition.Waypoints;
            }

            Debug.LogWarningFormat("In CreateWaypointIndicators, creating {0} points", displayWaypoints.Count);

            int waypointIndex = 0;
            foreach (Waypoint waypoint in displayWaypoints)
            {
                // Indicators are pooled like the panel rows: created when needed, never destroyed
                // here, and surplus ones are disabled.
                if (waypointIndex >= WaypointIndicators.Count)
                {
                    WaypointIndicator spawnedIndicator = Instantiate(_waypointIndicatorPrefab, _waypointsParent).GetComponent<WaypointIndicator>();
                    WaypointIndicators.Add(spawnedIndicator);
                }

                WaypointIndicators[waypointIndex].SetWaypointDefinition(waypoint);

                waypointIndex++;
            }

            // Initialise visibility state
            SetWaypointsVisibility(_waypointsVisible);

            // Disable any unused waypoint indicators
            for (int i = waypointIndex; i < WaypointIndicators.Count; i++)
            {
                // This runs after the visibility pass, which also reached the surplus indicators,
                // so those indicators end up disabled.
                WaypointIndicators[i].Disable();
            }

            // Setup the Waypoints editing panel
            _waypointsPanel.EnsureCorrectWaypointIdentifierRows(displayWaypoints);

            // This counts the definition's list, not the override list that may be on display.
            newWaypointIndex = _waypointsDefinition.Waypoints.Count;
        }
        #endregion


        #region Waypoints UI panel-driven adjustment methods

        /// <summary>
        /// Updates the state of the Waypoints availability and update the Waypoints panel so that it
        /// is either visible and clickable if Waypoints are available, or is not clickable, and
        /// optionally visible and locked as indicator of status
        /// </summary>
        private void SetWaypointsAvailableState(WaypointsAvailabilityState availabilityState)
        {
            WaypointsAvailability = availabilityState;
            // The state is always stored, but the panel's availability is left untouched while in
            // panoramic mode.
            if (!ApplicationManager.Instance.IsInPanoramic)
            {
                switch (availabilityState)
                {
                    case WaypointsAvailabilityState.HasExperience:
                    case WaypointsAvailabilityState.NoExperience:
                    // ExperienceError still makes the panel available. Undefined and
                    // FeatureDisabled do not.
                    case WaypointsAvailabilityState.ExperienceError:
                        _waypointsPanel.SetPanelIsAvailable(true);
                        break;
                    default:
                        _waypointsPanel.SetPanelIsAvailable(false);
                        break;
                }
            }
        }
        #endregion


        #region Waypoints data lock methods/callbacks

        /// <summary>
        /// Updates whether or not the local user is hosting the current network session. Only hosts
        /// can lock Waypoints. If an Override Waypoints file is loaded, this is NOT applied
        /// </summary>
        private void OnPresenterStateChanged(bool isHost)
        {
            _isHost = isHost;

            // Unlike the OverrideWaypoints setter, this skips the call when no handler is
            // attached.
            if (CanEditStatusChange != null)
            {
                CanEditStatusChange(CanEdit);
            }
        }

        /// <summary>
        /// Callback for CanEdit status changes
        /// </summary>
        private void OnHostStatusChanged(bool isHost)
        {
        }
        #endregion


        #region Waypoints network data sync methods

        /// <summary>
        /// Generates the waypoints XML string from the current waypoints definition
        /// and sends the string to all clients. In the case of an Override Waypoints 
        /// file being present, the update does not occur, as the Waypoints being 
        /// loaded and shown are a separate entity
        /// </summary>
        private void NetworkUpdatedWaypointsXMLString()
        {
            // Only a host with a listener sends. The definition is always what gets sent, never
            // the override list.
            if (_actionListener != null && _isHost)
            {
                string sliceStateXMLString = _loadWaypointsFile.GetXMLStringFromDefinition(_waypointsDefinition);

                // Need to ensure that the string length doesn't exceed 1330 bytes, as that is the limit imposed
                // by the AFrame message length
                const int messageBufferLength = 1324;
                if (System.Text.Encoding.Default.GetByteCount(sliceStateXMLString) > messageBufferLength)
                {
                    // A string over 1324 bytes (measured in Encoding.Default) is sent as
                    // ChunksUpto pieces. Each piece carries the count and its index so receivers
                    // can rebuild the string in OnWaypointsXMLStringSegmentReceived.
                    List<string> stringSegments = sliceStateXMLString.ChunksUpto(messageBufferLength);
                    for (int i = 0; i < stringSegments.Count; i++)
                    {
                        Debug.LogWarning("Split string length = " + stringSegments[i].Length
                            + ", Byte size = " + System.Text.Encoding.Default.GetByteCount(stringSegments[i]));
                        _actionListener.SetWaypointsXMLString(stringSegments.Count, i, stringSegments[i]);
                    }
                }
                else
                {
                    // A short string is sent as segment 0 of 1, the same form receivers
                    // reassemble.
                    _actionListener.SetWaypointsXMLString(1, 0, sliceStateXMLString);
                }
            }
        }
        #endregion

        #region Interface methods

        /// <summary>
        /// Called by UI, ok, ish 
        /// </summary>
        public void ProcessWaypoints()
        {
            // Captured before any indicator parent is created, because the parent is placed under
            // it only at creation.
            _componentManager = Tallafen.ProductionLayout.BaseComponentManager.Instance;

            CADFile assemblyBaseCADFile = ApplicationManager.Instance.CurrentBaseCADFile;
            int waypointsTallafenIndex = -1;

            int tallafenIndex = 0;
            foreach (Experience experience in assemblyBaseCADFile.Experiences)
            {
                // The match ignores case, so "Waypoints" and "WAYPOINTS" both match. The first
                // matching experience wins.
                if (experience.Name.ToLower() == "waypoints")
                {
                    waypointsTallafenIndex = tallafenIndex;
                    break;
                }
                else
                {
                    tallafenIndex++;
                }
            }

            if (waypointsTallafenIndex > -1)
            {
                LoadWaypointsExperience(assemblyBaseCADFile, waypointsTallafenIndex);
            }
            else
            {
                SetWaypointsAvailableState(WaypointsAvailabilityState.NoExperience);

                // Make sure we wipe any leftover waypoint indicators in case we are
                // reloading a new Model after previously finding waypoints for the previous one
                _waypointsDefinition = new WaypointsDefinition();
                _originalWaypointsDefinitionFromExperience = new WaypointsDefinition();
                EnsureCorrectWaypointIndicators();
            }
        }

        /// <summary>
        /// Called by the Waypoints panel when saving the Model's waypoints back to the server
        /// </summary>
        /// <param name="onComplete">Callback invoked if the save is successful</param>
        public void SaveWaypointsExperience (Action onComplete)
        {
            StartCoroutine(MonitorBackgroundSave(onComplete));
          
        }

        /// <summary>
        /// Called by UI, ok
        /// </summary>
        public void ResetWaypointsExperience(Action onComplete)
        {
            // A new WaypointsDefinition is built from the baseline each time, instead of sharing
            // the baseline object.
            _waypointsDefinition = new WaypointsDefinition(_originalWaypointsDefinitionFromExperience);
            EnsureCorrectWaypointIndicators();
            _waypointsPanel.HasUnsavedChanges = false;
            // Clients receive the reverted state.
            NetworkUpdatedWaypointsXMLString();
            if (onComplete != null)
            {
                onComplete.Invoke();
            }
        }

        /// <summary>
        /// Called from the UI, causes all currently housed waypoint indicators to be
        /// deactivated or reactivated
        /// </summary>
        public void SetWaypointsVisibility(bool visibility)
        {
            _waypointsVisible = visibility;
            // WaypointIndicators must already exist. EnsureCorrectWaypointIndicators creates it.
            foreach (WaypointIndicator indicator in WaypointIndicators)
            {
                indicator.SetVisible(visibility);
            }
        }

        /// <summary>
        /// Called from the UI, if any mode of InteractucuionMenuManager, causes teleportation to the 
        /// selected waypoint or view waypoint.
        /// </summary>
        public void TeleportToWaypoint (Waypoint waypointSelected)
        {
            if (_playerManager == null)
            {
                _playerManager = PlayerManager.Instance;
            }

            // ViewPosition teleports by head position. Every other type teleports by feet.
            PlayerPositioningType teleportPositionType = waypointSelected.Type == WaypointType.ViewPosition
                ? PlayerPositioningType.HeadPosition
                : PlayerPositioningType.FeetPosition;

            // Panoramic waypoints pass position only, without the indicator's rotation.
            if (waypointSelected is PanoramicWaypoint)
            {
                // Position is read from the linked indicator, so LinkedIndicator must be set.
                _playerManager.TeleportToPoint(waypointSelected.LinkedIndicator.transform.position, teleportPositionType);
            } 
            else
            {
                _playerManager.TeleportToPoint(
                waypointSelected.LinkedIndicator.transform.position,
                waypointSelected.LinkedIndicator.transform.rotation,
                teleportPositionType,
                false);
            }
        }

        /// <summary>
        /// Called from the UI when a certain waypoint has been selected for editing
        /// </summary>
        /// <param name="waypointSelected"></param>
        public void EditWaypoint (Waypoint waypointSelected)
        {
            _waypointsPanel.EditWaypoint(waypointSelected);
        }

        /// <summary>
        /// Called by UI ok
        /// </summary>
        public void NotifyWaypointEdit(Waypoint editedWaypoint)
        {
            Debug.LogWarning("In NotifyWaypointEdit, got that waypoint edited = " + editedWaypoint.Name);
            // Both LinkedIndicator and LinkedRow must be set.
            editedWaypoint.LinkedIndicator.UpdateVisuals(updateChildModel: true);
            editedWaypoint.LinkedRow.UpdateVisuals();
            _waypointsPanel.HasUnsavedChanges = true;

            NetworkUpdatedWaypointsXMLString();
        }

        /// <summary>
        /// Called by UI ok
        /// </summary>
        public void AddNewWaypoint (WaypointType waypointType)
        {
            if (_playerManager == null)
            {
                _playerManager = PlayerManager.Instance;
            }

            // This checks host status only.
            if (_isHost)
            {
                List<string> waypointNames = _waypointsDefinition.Waypoints.Select(o => o.Name).ToList();
                // The default name is made unique against the existing waypoint names.
                string waypointDefaultName = UnityHelpers.GetNextAvailableName("New Waypoint", waypointNames);

                // Types other than ViewPosition and FeetPosition are placed at the origin.
                Vector3 newPosition = Vector3.zero;

                switch (waypointType)
                {
                    case WaypointType.ViewPosition:
                        newPosition = _playerManager.GetPosition(PlayerPositioningType.HeadPosition);
                        break;
                    case WaypointType.FeetPosition:
                        newPosition = _playerManager.GetPosition(PlayerPositioningType.FeetPosition);
                        break;
                    default:
                        break;
                }

                float cameraYRotation = _playerManager.GetYRotation();
                Waypoint newWaypoint = new Waypoint(waypointDefaultName, "No Waypoint Description", waypointType, newPosition, cameraYRotation);

                // Order matters: the list changes first, then indicators and rows are rebuilt from
                // it, and only then is the new XML sent to clients.
                _waypointsDefinition.Waypoints.Add(newWaypoint);
                EnsureCorrectWaypointIndicators();

                NetworkUpdatedWaypointsXMLString();

                _waypointsPanel.HasUnsavedChanges = true;
            }
            else
            {
                Debug.LogError("Add called when not host");
            }
        }

        /// <summary>
        /// Called by UI ok
        /// </summary>
        /// <param name="waypointSelected">The selected waypoint to be deleted</param>
        public void DeleteWaypoint(Waypoint waypointSelected)
        {
            if(_isHost)
            {
                // Removal is by reference. If the waypoint is not in the list, nothing is removed,
                // but indicators are still refreshed and the XML is resent.
                _waypointsDefinition.Waypoints.Remove(waypointSelected);
                EnsureCorrectWaypointIndicators();

                NetworkUpdatedWaypointsXMLString();

                _waypointsPanel.HasUnsavedChanges = true;
            }
            else
            {
                Debug.LogError("Delete called when not host");
            }
        }

        /// <summary>
        /// Called by XR Manager when hiding a UI window.
        /// </summary>
        /// <param name="active"></param>
        public void ManualToggleWaypointPanelActiveStatus(bool active)
        {
            _waypointsPanel.SetPanelIsShowing(active);
        }

        #endregion

        #region Interface state adjustment methods used by ApplicationManager
        public void SetActiveState(bool isActive)
        {
            if (isActive)
            {
                if (_actionListener == null)
                {
                    _actionListener = ApplicationManager.Instance.WaypointsActionListener;
                }
            }
            else
            {
                // With no listener, local edits are not sent and save notices are not raised.
                _actionListener = null;
            }
        }

        /// <summary>
        /// Called when the host has confirmed Waypoints have successfully been saved back
        /// to SOLIDWORKS Connected
        /// </summary>
        public void RecieveWaypointsSavedNotification()
        {
            // The host has confirmed the current state is saved, so it becomes the Reset baseline
            // and the unsaved flag clears.
            _originalWaypointsDefinitionFromExperience = new WaypointsDefinition(_waypointsDefinition);
            EnsureCorrectWaypointIndicators();
            _waypointsPanel.HasUnsavedChanges = false;
        }

        /// <summary>
        /// Sets the current active Waypoints definition to the result of loading the string data, 
        /// and initialises the new definition on success, or NULL in failure
        /// </summary>
        /// <param name="waypointsXMLString">The waypoints XML definition string</param>

        public void RecieveWaypointsXMLString(string waypointsXMLString)
        {
            // Ignore any string updates if the current client is the interaction client
            if (!_isHost)
            {
                // Hosts ignore incoming strings because they are the sender. Empty strings are
                // dropped.
                if (!string.IsNullOrEmpty(waypointsXMLString))
                {
                    OnAllWaypointsXMLStringSegmentsReceived(waypointsXMLString);
                }
                else
                {
                    Debug.LogWarning("No Waypoints override XML string received");
                }
            }
        }

        /// <summary>
        /// Receives an XML string segment over the network, Strings need to be split because the max length we can hold over the network is around 1330 bytes,
        /// so the string needs to be split into segments that get reconstructed upon receipt. A string will be made up of a given number of
        /// strings. Once all have been reconstructed by the client, the function returns
        /// </summary>
        /// <param name="totalSegments">The total number of segments the message has been split into</param>
        /// <param name="segmentIndex">The index of the segment that have been sent</param>
        /// <param name="waypointsXMLString">The segment of the overall XML string</param>
        public void RecieveWaypointsXMLStringSegment(int totalSegments, int segmentIndex, string waypointsXMLString)
        {
            // Ignore any string updates if the current client is the interaction client
            if (!_isHost)
            {
                // Empty segments are dropped here, which lets reassembly treat a null slot as not
                // yet received.
                if (!string.IsNullOrEmpty(waypointsXMLString))
                {

                    OnWaypointsXMLStringSegmentReceived(totalSegments, segmentIndex, waypointsXMLString);

                }
                else
                {
                    Debug.LogWarning("No Waypoints override XML string received");
                }
            }
        }
        #endregion
    }
}
