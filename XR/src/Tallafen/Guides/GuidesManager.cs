/*
 * Runs a guide session from load to exit. LoadGuide gets the guide file from the cache and reads
 * it with a background loader. A successful read builds the data and trackers, then awaits
 * GuideModelsManager and GuideMediaManager in turn before raising OnGuideReadSuccessful.
 * StartGuide enters a Mode, and SetCurrentMode switches author, operator and author-test behaviour
 * around reloading the current step. SaveGuide serialises and uploads the guide on a
 * BackgroundWorker, ReturnToTitle unloads everything and reloads the same guide, and ExitGuides
 * tears the session down.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using UnityEngine;
using Tallafen.ProductionLayout;
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.GuideData;
using Tallafen.Guides.Tether;
using Tallafen.Guides.UI;
using Tallafen.Guides.XML;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.MetaData;

namespace Tallafen.Guides
{
	public class GuidesManager : MonoBehaviour
	{
		public enum Mode
		{
			Operator,
			Author,
			AuthorTest
		}


		[Header("Don't Destroy On Load")]
		[SerializeField]
		private List<GameObject> _objectsToKeep;

		public System.Action OnGuideReadSuccessful;
		public System.Action OnModeChange;
		public System.Action OnReturnToTitle;
		public System.Action OnGuideSaved;
		public System.Action OnDeniedPermissions;

		private Guide _loadedGuide;
		private LoadGuideFile _guidesLoader;
		private GuideFileLoader _loader;
		private ComponentManager _componentManager;

		private InteractionMenuLayoutManager _layoutMenuManager;

		private string _guideFileLocation;
		private string _lastSaveResult;

		private bool _saveInProgress;
		private bool _publish;
		private bool _saveNewGuide;
		/// <summary>
		/// Hidden-objects visibility saved on entering AuthorTest and re-applied on returning to
		/// Author.
		/// </summary>
		private bool _showHiddenObjectsRememberer;
		private bool _isAutoPlayback;
		/// <summary>
		/// Set by any finished save, whether it succeeded or failed; it makes ExitGuides refresh
		/// the model selection data.
		/// </summary>
		private bool _guideHasBeenSaved;


		public static GuidesManager Instance { get; private set; }
		public ProgressTracker ProgressTracker { get; private set; }
		public GuideDataManager DataManager { get; private set; }
		public string LastSaveResult => _lastSaveResult;
		public string AppVersion { get; private set; }
		public bool IsAuthorMode => CurrentMode == Mode.Author;
		public bool IsOperatorMode => CurrentMode == Mode.Operator;
		public bool IsOperatorTestMode => CurrentMode == Mode.AuthorTest;
		public bool SaveInProgress => _saveInProgress;
		public bool ShowHiddenObjects { get; private set; }
		public Mode CurrentMode { get; private set; }



		/// <summary>
		/// Difficulty is forced to Level1 for operators in auto playback mode; otherwise the chosen
		/// level applies. The mode is set only after the UI has started, with fromGuideStart true
		/// so no step unload is triggered.
		/// </summary>
		public async void StartGuide(Mode selectedMode, GuideDifficulty selectedDifficulty)
		{
			SetGuideLayoutModels();

			DifficultyManager.Instance.SetDifficulty(selectedMode == Mode.Operator && AutoPlaybackManager.Instance.IsAutoPlaybackMode ? GuideDifficulty.Level1 : selectedDifficulty);
			StepTracker.Instance.StartMonitoring(MediaPanel.Instance);
			await GuidesUI.Instance.StartGuide(selectedMode);

			SetCurrentMode(selectedMode, true);

			MediaPanel.Instance.Initialise();

			if (selectedMode == Mode.Author)
			{
				AuthorMenuManager.Instance.SetAuthorMenuActive(true);
				AuthorMenuInfoPanel.Instance.SetNoObjectHighlightedPanelActive();
			}
		}

		public void ExitGuides()
		{
			GuidesManipulationHandler.EndManipulation();
			TooltipHandler.HideTooltip();
			BaseComponentManager.Instance.Clear();
			GuideSnapCommentManager.Instance.Hide();
			CameraSystem.Instance.ExitGuides();

			foreach (var obj in _objectsToKeep)
			{
				Destroy(obj);
			}

			GuidesUI.Instance.OnExitGuides();

			if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
			{
				AutoPlaybackManager.Instance.SetAutoPlaybackModeOn(false);
			}

			ApplicationManager.Instance.SetCurrentBaseCADFile(null);
			ApplicationManager.Instance.ShowModelSelection();

			if (_guideHasBeenSaved)
			{
				InteractionMenuManager.Instance.SelectModelViewModel.RefreshModelData();
			}
		}


		/// <summary>
		/// Order matters. The hidden-objects setting is captured before CurrentMode changes,
		/// OnModeChange listeners see the new mode, and OnLoadStep runs last so the step is redrawn
		/// under it. Any mode other than Author hides hidden objects and turns undo off.
		/// </summary>
		public void SetCurrentMode(Mode mode, bool fromGuideStart = false)
		{
			GuideSnapCommentManager.Instance.Hide();

			// At guide start no step has been loaded yet, so there is nothing to unload.
			if (!fromGuideStart)
			{
				StepTracker.Instance.OnUnloadStep.Invoke();
			}

			if (mode == Mode.AuthorTest)
			{
				_showHiddenObjectsRememberer = GuidesSettings.Instance.HiddenObjectsVisible;
			}
			else if (mode == Mode.Author)
			{
				GuidesSettings.Instance.ShowHiddenObjects(_showHiddenObjectsRememberer, false);
			}

			CurrentMode = mode;

			OnModeChange?.Invoke();

			if (CurrentMode != Mode.Author)
			{
				GuidesSettings.Instance.ShowHiddenObjects(false, false);
				UndoManager.Instance.Deactivate();
			}
			else
			{
				UndoManager.Instance.Activate();
			}
			AuthorMenuManager.Instance.SetAuthorMenuActive(mode == Mode.Author);
			StepTracker.Instance.OnLoadStep.Invoke();
		}


		/// <summary>
		/// Unloads models, media, shapes and tools, then reloads the same guide one frame later.
		/// </summary>
		public void ReturnToTitle()
		{
			OnReturnToTitle.Invoke();

			GuideSnapCommentManager.Instance.Hide();

			GuidesUI.Instance.ShowGuideStartPanel();
			GuideModelsManager.Instance.UnloadAllModels();
			GuideMediaManager.Instance.UnloadAllMedia();
			ShapesManager.Instance.UnloadAllShapes();
			Toolbox.Instance.UnloadTools();

			if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
			{
				AutoPlaybackManager.Instance.SetAutoPlaybackModeOn(false);
			}

			StartCoroutine(ReturnToTitleDelay());
		}


		private IEnumerator ReturnToTitleDelay()
		{
			yield return new WaitForEndOfFrame();   //wait until end of frame incase any objects still need to be destroyed first

			StepTracker.Instance.Reset();
			// Cleared so that SuccessfulGuideRead creates a fresh tracker for the reloaded guide.
			ProgressTracker = null;
			LoadGuide(_loadedGuide);
		}


		/// <summary>
		/// RequestGuide returns the local file location that the loader coroutine reads; the guide
		/// is stored so a return to title can reload it.
		/// </summary>
		public void LoadGuide(Guide guide)
		{
			_guideFileLocation = Managers.Get<FileCacheManager>().RequestGuide(guide, null);

			_loadedGuide = guide;

			StartCoroutine(LoadGuideManager(_guideFileLocation));
		}


		/// <summary>
		/// Saves everything on the current step first so the saved data includes the latest edits.
		/// SaveInProgress stays true until SaveCompleted runs.
		/// </summary>
		public void SaveGuide(bool saveAsNew)
		{
			_saveInProgress = true;
			DataManager.SaveAllObjectsOnCurrentStep();
			TetherSphere.Instance.SaveStepTetherPosition();
			_componentManager.Clear();

			StartCoroutine(MonitorBackgroundSave(saveAsNew, OnGuideSaved));
		}


		public void PublishFlagToggled(bool publish)
		{
			_publish = publish;
		}


		public void SetDataManager(GuideDataManager dataManager)
		{
			DataManager = dataManager;
		}


		/// <summary>
		/// Reads the file with a background loader and checks IsComplete each frame. A null
		/// GuideXML counts as failure: it clears the loaded guide, logs the loader's error and
		/// exits guides.
		/// </summary>
		private IEnumerator LoadGuideManager(string file)
		{
			_guidesLoader = new LoadGuideFile();
			_loader = new GuideFileLoader(_guidesLoader, file);
			_loader.LoadInBackground();

			//wait for result
			yield return new WaitUntil(() => { return _loader.IsComplete; });

			GuideXML result = _guidesLoader.GuideXML;

			if (result != null)
			{
				SuccessfulGuideRead(result);
			}
			else
			{
				_loadedGuide = null;
				Debug.LogErrorFormat("Error loading Guide: {0}", _loader.Error);
				ExitGuides();
			}
		}


		/// <summary>
		/// The coroutine only watches IsBusy. BackgroundSave runs on a worker thread and
		/// SaveCompleted records the outcome, after which onComplete is invoked.
		/// </summary>
		private IEnumerator MonitorBackgroundSave(bool saveAsNew, System.Action onComplete)
		{
			_saveNewGuide = saveAsNew;

			BackgroundWorker worker = new BackgroundWorker();

			worker.DoWork += new DoWorkEventHandler(BackgroundSave);
			worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SaveCompleted);

			worker.RunWorkerAsync(BaseComponentManager.Instance.GetUpdatedLayoutComponents());

			yield return new WaitWhile(() => { return worker.IsBusy; });

			onComplete?.Invoke();
		}


		/// <summary>
		/// Runs off the main thread. Saving as new sends the folder id and appends a timestamp to
		/// the name: two-digit day, three-letter month, two-digit year, then 24-hour hours, minutes
		/// and seconds. A normal save keeps the name, sends an empty folder id and passes
		/// !_saveNewGuide as true.
		/// </summary>
		private void BackgroundSave(object sender, DoWorkEventArgs e)
		{
			GuideDataSaver saver = new GuideDataSaver(DataManager, AppVersion);
			GuideXML guideData = saver.GuideXML;

			var uuid = _loadedGuide.Id.ToString();
			var folderUuid = _saveNewGuide ? _loadedGuide.FolderId.ToString() : "";
			var guideName = _saveNewGuide ? guideData.Name + "_" + System.DateTime.Now.ToString("ddMMMyy-HHmmss") : guideData.Name;
			var layoutId = _loadedGuide.ProductionLayoutId.ToString();

			var zipBytes = new SaveGuide().SaveToZipBytes(guideData);

			// Zip output of 10 bytes or fewer is treated as a failed save, and no upload is
			// attempted.
			if (zipBytes != null && zipBytes.Length > 10)
			{
				// .Result blocks this worker thread until the export finishes; the returned string
				// becomes the save result.
				e.Result = Task.Run(() => WebClientManager.Instance.ExportGuideAsync(uuid, zipBytes, guideName, !_saveNewGuide, folderUuid, layoutId)).Result;
			}
			else
			{
				e.Result = "Error: Failed to save guide data.";
			}
		}


		private void SaveCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// If DoWork threw, e.Result holds no result, so the error message is used instead.
			var result = e.Error != null ? "Error: " + e.Error.Message : e.Result?.ToString();
			if (string.IsNullOrEmpty(result)) result = "Error: failed to save guide.";
			// Results are matched by prefix, so both the messages built here and any export result
			// starting with "Error" are logged.
			if (result.StartsWith("Error")) Debug.LogError(result);

			_guideHasBeenSaved = true;
			_lastSaveResult = result;
			_saveInProgress = false;
		}


		/// <summary>
		/// Data, trackers and UI are set up first, models load fully before media, and
		/// OnGuideReadSuccessful fires only after both.
		/// </summary>
		private async void SuccessfulGuideRead(GuideXML data)
		{
			new GuideDataManager(data);
			ProgressTracker = new ProgressTracker();
			StepTracker.Instance.Initialise(DataManager);
			_componentManager = BaseComponentManager.Instance;

			Destroy(LayoutBehaviour.Instance.GrabBehaviour);

			GuidesUI.Instance.Initialise();

			//Load Guide Models
			await GuideModelsManager.Instance.LoadGuideModels();

			//Load Guide Media
			await GuideMediaManager.Instance.LoadGuideMedia();

			OnGuideReadSuccessful.Invoke();
		}


		private void LoadOfflineGuide(string file)
		{
		}


		//Mark all model instances in the current production layout as locked guide layout models
		private void SetGuideLayoutModels()
		{
			// Only the direct children of BaseComponentManager's first child are visited, and only
			// those holding a ComponentInstance are changed.
			foreach (Transform child in BaseComponentManager.Instance.transform.GetChild(0))
			{
				if (child.GetComponent<ComponentInstance>())
				{
					child.GetComponent<ComponentInstance>().SetGuidesLock(true);
					child.GetComponent<ComponentInstance>().SetGuidesLayoutModel(true);
				}
			}
		}


		void Awake()
		{
			// A duplicate destroys its object and leaves Instance as it is.
			if (Instance != null && Instance != this)
			{
				Destroy(this.gameObject);
				return;
			}
			Instance = this;

			foreach (var obj in _objectsToKeep)
			{
				DontDestroyOnLoad(obj);
			}

			new StepTracker();
			new DifficultyManager();
			new GuidesSettings();
			// Subscribed here and removed in OnDestroy, so a permission denial exits guides for as
			// long as this manager exists.
			OnDeniedPermissions += ExitGuides;
			AppVersion = Application.version;
		}

		void Start()
		{
			VRStart.Instance.SetHideShow(false);
			Solrelia.Minimap.MinimapManager.Instance.SetMinimapAvailability(false);
		}


		void OnDestroy()
		{
			OnDeniedPermissions -= ExitGuides;
			MetaDataPanelViewModel.Instance.SetPanelIsAvailable(true);
		}
	}
}
