/*
 * Acts as the single process-wide hub for the desktop viewer. One instance is built when the class
 * is first used, and its constructor restores user preferences from PlayerPrefs into properties
 * that change only through setter methods. Setters that persist a preference write it back as a
 * bool string or a float, which the constructor parses on the next launch. Other code registers
 * callbacks, either as public delegate fields or through SetActions, and most methods forward a
 * user action to whichever callback is present. It also holds UI and listener references, some of
 * which must be supplied through their Set methods before the members that use them run.
 */
using System;
using System.IO;
using Comments;
using Tallafen.ProductionLayout;
using Solrelia;
using Solrelia.BootFiles;
using Solrelia.InteractionMenu;
using Solrelia.SwapComponent;
using SolreliaDesktop.InteractionSystem;
using SELVOTIA;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR;
using XR.Animation;
using XR.External;
using XR.CADLoad;
using XR.CADModel;
using XR.General;
using XR.MetaData;
using XR.RoomTransition;
using XR.SnapshotSequence;

/// <summary>
/// Maintains the flow of the application and the user's settings
/// </summary>
public class ApplicationManager : IUserConfiguration
{
    /// <summary>
    /// Inches per metre. Both height-string methods use it to turn metres into inches before
    /// splitting the result into feet and inches.
    /// </summary>
    private const float METRES_TO_INCHES = 39.37008f;

    /// <summary>
    /// PlayerPrefs key names. Boolean settings under these keys are stored as bool.ToString text
    /// and read back with Boolean.TryParse in the constructor.
    /// </summary>
    private const string USING_METRIC = "UsingMetric";
    private const string PLAYER_HEIGHT = "PlayerHeight";
    /// <summary>
    /// Bounds published for callers. SetPlayerHeight and UpdateSettingsProperty store heights
    /// without clamping to them, and the 1.75 m default falls between them.
    /// </summary>
    public const float MIN_PLAYER_HEIGHT = 1.5f;
    public const float MAX_PLAYER_HEIGHT = 2.0f;

    public static string XR_PRODUCT_GROUP_NAME => "SpinFire XR";
    public static string XR_COMMON_FOLDER_NAME => "SpinFire XR Common";

    /// <summary>
    /// Cache for XR_COMMON_FOLDER_PATH, filled on the first read and reused after that.
    /// </summary>
    private static string _commonXRFolderPath = null;
    public static string XR_COMMON_FOLDER_PATH
    {
        get
        {
            if (String.IsNullOrEmpty(_commonXRFolderPath))
            {
                // Goes one level up from persistentDataPath, so the common folder sits beside this
                // app's own data folder. For example, a data path ending in Parent/App yields
                // Parent/SpinFire XR Common.
                var parentFolder = Directory.GetParent(Application.persistentDataPath);
                _commonXRFolderPath = Path.Combine(parentFolder.FullName, XR_COMMON_FOLDER_NAME);
            }

            return _commonXRFolderPath;
        }
    }

    public string DesktopID => "desktop";
    public float PlayerHeight { get; private set; }

    public bool UsingMetric { get; private set; }

    public event Action TVPConnectionChanged;

    /// <summary>
    /// If true we are viewing someone else's session in two-way comms.
    /// If false we are viewing our own session someone may be spectating.
    /// </summary>
    public bool IsSpectating { get; set; }
    public bool IsInPanoramic { get; set; }
    public bool IsInPanoramicKioskMode { get; set; }
    public bool FoundPanoramaInCache { get; set; }

    public TMPro.TextMeshProUGUI NavigationModeHintText { get; private set; }

    /// <summary>
    /// These expose the private key names so callers can pass them back into
    /// UpdateSettingsProperty, which switches on these same strings.
    /// </summary>
    public string TransitionClip => TRANSITION_CLIP;
    public string DoubleSided => DOUBLE_SIDED;
    public string PlayerHeightString => PLAYER_HEIGHT;
    public string UsingMetricString => USING_METRIC;

    public string ConfigFileOverride => CONFIG_FILE_OVERRIDE;
    public ConfigurationFileURL[] PreDefinedURLs { get; set; }
    public string PreDefinedURLsTitle { get; set; }

    public Camera CurrentViewCamera
    {
        get
        {
            return _currentViewCamera;
        }
        set
        {
            // The change callback fires on every assignment, even when the same camera is assigned
            // again.
            _currentViewCamera = value;
            OnViewingCameraChanged?.Invoke(_currentViewCamera);
        }
    }
    public Action<Camera> OnViewingCameraChanged;

    private Camera _currentViewCamera;
        
    private const string TRANSITION_CLIP = "TransClip";
    private const string DOUBLE_SIDED = "DoubleSided";
    private const string CUSTOM_URL = "CustomURL";
    private const string GROUP_PROJECT = "GroupByProject";
    private const string LOCAL_MODE = "LocalMode";
    private const string CONFIG_FILE_OVERRIDE = "ConfigFileOverride";
    private const string SHOW_COMMON = "ShowCommon";
    private const string SHOW_CACHED_FILES_ONLY = "ShowCachedFilesOnly";
    private const string LAYOUTS_LOAD_AS_COMPONENT_ON_BY_DEFAULT = "LayoutsLoadAsComponentOnByDefault";
    private const string LAYOUTS_GROUP_BY_PROJECT_ON_BY_DEFAULT = "LayoutsGroupByProjectOnByDefault";
    private const string SHOW_AVATARS = "ShowAvatars";

    #region ActionListener things

    /// <summary>
    /// Fallback handlers filled by SetActions. The gaze and select ones run only when the matching
    /// public delegate (OnGazeEnterMeshNode, OnGazeExitMeshNode, OnSelectMeshNode) is null.
    /// </summary>
    Action<IGazeEnterExitHandler> _modelGazeEnter;
    Action _modelGazeExit;
    Action<Transform> _modelSelect;
    Action _resetScaleAction;

    Action<bool, Guid, string> _showMetaData;    // Show or Hide MetaData, AssemblyID, Instance name
    Action _showSelectMenuAction;
    Action<ViewDirection> _viewAction;
    Action _resetOrientation;

    #region User Actions
    /// <summary>
    /// Add an action to be associated with toggling commetns mode between select existing part and attach sticky note
    /// </summary>
    public Action<bool> OnChangeCommentsPartSelectMode;

    /// <summary>
    /// Add an action to be associated with toggling commetns mode between select existing part and attach sticky note
    /// </summary>
    public Action<bool> OnChangeCommentsPartAttachMode;

    /// <summary>
    /// Add an action to be associated with toggling commetns mode to sticky note
    /// </summary>
    public Action<bool> OnChangeCommentsStickyNoteMode;

    /// <summary>
    /// // Add an action to be associated with toggling sectioning mode
    /// </summary>
    public Action<bool> OnChangeSectionMode;

    public Action<bool> OnChangeShrinkwrapMode;

    public Action<bool> OnChangeSwapMaterialMode;

    public Action<Action> OnChooseModel;

    public Action OnComponentAllShown;
    public Action<string> OnComponentHidden;
    public Action<string> OnComponentSelected;
    public Action<string> OnComponentShown;

    public Action<MeshNodeViewModel> OnGazeEnterMeshNode;
    public Action OnGazeExitMeshNode;
    public Func<string, MeshNodeViewModel> OnGetExternalComponent;
    public Action OnHideMenu;
    public Action OnIsolate;

    /// <summary>
    /// Add an action to be associated with loading a key model
    /// </summary>
    public Action<float> OnModelLoaded;

    public Action<PlayerManager> OnPlayerManagerReady;

    public Action<MeshNodeViewModel> OnSelectMeshNode;

    public Action<MeshNodeViewModel> OnAttachMeshNode;

    public Action<MeshNodeViewModel> OnStickyNoteMeshNode;

    public Action OnSettingsChanged;
    public Action OnShowAllComponents;
    public Action OnShowComponent;
    public Action OnShowMenu;

    /// <summary>
    /// Will drop the user into authoring mode
    /// </summary>
    public Action OnStartAuthoringMode;

    #endregion

    #endregion

    private CommentsViewModel _commentsVM;

    public GridSceneryBehaviour GridSceneryBehaviour;

    /// <summary>
    /// Private so that the static field at the end of the class holds the only instance. Every
    /// setting is loaded here once per launch.
    /// </summary>
    private ApplicationManager()
    {
        // 1.75 m is used when no height has been saved.
        PlayerHeight = PlayerPrefs.GetFloat(PLAYER_HEIGHT, 1.75f);

        // A missing key, or text that isn't True or False, makes TryParse fail, so each setting
        // below falls back to its own default. The default is true for most settings and false for
        // cached-files-only and the two layout defaults.
        if (!Boolean.TryParse(PlayerPrefs.GetString(USING_METRIC), out bool result))
        {
            result = true;
        }
        UsingMetric = result;

        if (!Boolean.TryParse(PlayerPrefs.GetString(DOUBLE_SIDED), out result))
        {
            result = true;
        }
        IsDoubleSided = result;

        if (!Boolean.TryParse(PlayerPrefs.GetString(GROUP_PROJECT), out result))
        {
            result = true;
        }
        IsGroupedByProject = result;

        if (!Boolean.TryParse(PlayerPrefs.GetString(SHOW_COMMON), out result))
        {
            result = true;
        }
        IsShowingCommonFiles = result;

        if (!Boolean.TryParse(PlayerPrefs.GetString(TRANSITION_CLIP), out result))
        {
            result = true;
        }
        IsTransitionMode = result;

        if (!Boolean.TryParse(PlayerPrefs.GetString(SHOW_CACHED_FILES_ONLY), out result))
        {
            result = false;
        }
        IsShowingCachedFilesOnly = result;

        if (!Boolean.TryParse(PlayerPrefs.GetString(LAYOUTS_LOAD_AS_COMPONENT_ON_BY_DEFAULT), out result))
        {
            result = false;
        }
        IsLayoutsLoadAsComponentOnByDefault = result;

        if (!Boolean.TryParse(PlayerPrefs.GetString(LAYOUTS_GROUP_BY_PROJECT_ON_BY_DEFAULT), out result))
        {
            result = false;
        }
        IsLayoutsGroupByProjectOnByDefault = result;

        if (!Boolean.TryParse(PlayerPrefs.GetString(SHOW_AVATARS), out result))
        {
            result = true;
        }
        IsShowingAvatars = result;

        // Reads back whatever UseCustomWebService saved. UseDefaultWebService deletes this key, so
        // nothing saved comes back after that.
        CustomUrl = PlayerPrefs.GetString(CUSTOM_URL);

        CanChangeHost = true;

        // Host changes being allowed and Configuration mode are not persisted, so every launch
        // starts with them.
        OperationMode = OperationMode.Configuration;
    }

    /// <summary>
    /// Returns the one instance created by the static initializer at the bottom of the class.
    /// </summary>
    public static ApplicationManager Instance => _instance;
    public bool CanChangeHost { get; set; }
    public CommentsViewModel CommentsVM { get => _commentsVM; set => _commentsVM = value; }
    public Sprite CompanyLogo { get; set; }
    public string DefaultLayoutModelID { get; private set; }
    public string DefaultLayoutExperienceName { get; private set; }
    /// <summary>
    /// True only when SetDefaultLayoutDetails has supplied both a non-empty model ID and a
    /// non-empty experience name.
    /// </summary>
    public bool HasDefaultLayout => !String.IsNullOrEmpty(DefaultLayoutModelID) && !String.IsNullOrEmpty(DefaultLayoutExperienceName);
    public CADFile CurrentBaseCADFile { get; private set; }
    public string CustomUrl { get; private set; }
    public bool UseNullProxy { get; set; }
    public IErrorDisplay ErrorDisplay { get; private set; }
    /// <summary>
    /// Callers should test this before calling ChooseModelCheck, which invokes OnChooseModel
    /// without a null check.
    /// </summary>
    public bool HasChooseModelCheck => OnChooseModel != null;
    public bool AnimationAvailable { get; private set; }
    public bool IsAnimationMode { get; private set; }
    public bool PMIAvailable { get; private set; }
    /// <summary>
    /// If configured, the model tree will only show the files in the local cache
    /// </summary>
    public bool IsShowingCachedFilesOnly { get; private set; }
    public bool IsDoubleSided { get; private set; }
    public bool IsEverythingLoaded { get; set; }
    public bool IsFixedOrigin { get; private set; }
    public bool IsFullScale => true;
    public bool IsGroupedByProject { get; private set; }
    public bool IsLocalMode { get; private set; }
    public bool IsProApp => true;
    public bool IsSectioningMode { get; private set; }
    public bool IsSelectToHide { get; private set; }
    public bool IsShowingCommonFiles { get; private set; }
    public bool IsSnapshotTransparencyOff { get; set; }
    public bool IsSwapMaterialMode { get; private set; }
    public bool IsTransitionMode { get; private set; }
    public bool IsShowInfoMode { get; set; }
    public bool IsLayoutsLoadAsComponentOnByDefault { get; private set; }
    public bool IsLayoutsGroupByProjectOnByDefault { get; private set; }
    public ILayoutActionListener LayoutActionListener { get; set; }
    public string Machine => "Desktop";

    public MetaDataPanelViewModel MetaDataDisplay { get; private set; }
    public Transform ModelRoot { get; set; }
    public IModelSelection ModelSelectionMenu { get; private set; }
    public OperationMode OperationMode { get; set; }
    public bool PlayerManagerReady { get; set; }
    /// <summary>
    /// Reads Player.Instance on every access instead of caching the transform.
    /// </summary>
    public Transform PlayerTransform => Player.Instance.transform;
    public TooltipViewModel PointerTooltip { get; private set; }
    public IProgressIndicator ProgressIndicator { get; private set; }
    public bool ShowMultiUserLobby { get; set; }
    public bool ShrinkwrapAvailable { get; private set; }
    public bool ProductStructureViewAvailable { get; private set; }
    public ISnapshotActionListener SnapshotActionListener { get; set; }
    
    public Transform WorldCursor { get; set; }
    public bool IsHideSceneryBounds { get; private set; }
    public MediaCaptureManager MediaCaptureManager { get; set; }
    public Color DefaultHighlightColor => _defaultHighlightColor;
    private Color _defaultHighlightColor = Color.cyan;
    public bool IsShowingAvatars { get; private set; }


    public IMeasurementActionListener MeasurementActionListener { get; set; }
    public IHideShowActionListener HideShowActionListener { get; set; }
    public IAnimationActionListener AnimationActionListener { get; set; }
    public IManipulationActionListener ManipulationActionListener { get; set; }
    public ISwapMaterialActionListener SwapMaterialActionListener { get; set; }
    public IWaypointsActionListener WaypointsActionListener { get; set; }
    public IUndoActionListener UndoActionListener { get; set; }
    public ISwapComponentActionListener SwapComponentActionListener { get; set; }
    public IProductStructureActionListener ProductStructureActionListener { get; set; }

    public void NotifyTVPConnectionChanged()
    {
        // Hands the raise to MainThreadInvoker. When there are no subscribers, nothing is handed
        // over.
        if (TVPConnectionChanged != null)
            MainThreadInvoker.Invoke(() => TVPConnectionChanged.Invoke());
    }

    public void AddExperienceUI(GameObject uiPanel)
    {
        Debug.LogError("Dead call to AddExperienceUI in " + this.GetType());
    }

    public void ChooseModelCheck(Action closeAction)
    {
        // Precondition: OnChooseModel must be set, as HasChooseModelCheck reports. The caller's
        // close action is passed through unchanged.
        OnChooseModel(closeAction);
    }

    public void ComponentAllShown()
    {
        OnComponentAllShown?.Invoke();
    }

    public void ComponentHidden(string instanceName)
    {
        OnComponentHidden?.Invoke(instanceName);
    }

    public void ComponentHide(bool state)
    {
        // Only records whether select-to-hide is on. No callback is raised.
        IsSelectToHide = state;
    }

    public void ComponentSelected(string instanceName)
    {
        OnComponentSelected?.Invoke(instanceName);
    }

    public void ComponentShow()
    {
        // OnShowComponent is invoked without a null check, so it must be registered before this
        // runs.
        OnShowComponent();
    }

    public void ComponentShowAll()
    {
        // Same precondition as ComponentShow, but for OnShowAllComponents.
        OnShowAllComponents();
    }

    public void ComponentShown(string instanceName)
    {
        OnComponentShown?.Invoke(instanceName);
    }

    public void Exit()
    {
        // Sign off SpinFire, otherwise the session would time out and appear still active.
        if (WebClientManager.Instance != null && WebClientManager.Instance.IsSignedIn)
        {
            WebClientManager.Instance.SignOut();
        }
        // Quits only after any sign-out call above has been made.
        Application.Quit();
    }

    public MeshNodeViewModel GetExternalComponent(string componentId)
    {
        if (OnGetExternalComponent != null)
        {
            // With no provider registered, callers get null and must handle it.
            return OnGetExternalComponent.Invoke(componentId);
        }

        return null;
    }

    public void HideMenu()
    {
        OnHideMenu?.Invoke();
    }

    public void Home()
    {
        // Clears rulers, the lobby flag and the measure menu row before the scene load, so none of
        // that state carries over to StartUp.
        MeasurementBehaviour.Instance.ForceClearAllRulers();

        Instance.ShowMultiUserLobby = false;

        MenuRowMeasure.Instance.ResetRow(false);
        // Replaces the current scene with StartUp. The player is then put back at the world
        // origin.
        SceneManager.LoadScene("StartUp");
        Player.Instance.transform.position = Vector3.zero;
    }

    public void Isolate()
    {
        OnIsolate?.Invoke();
    }

    public void ModelGazeEnter(MeshNodeViewModel meshNode)
    {
        // A public handler wins over the SetActions fallback, and only one of them runs per call.
        if (OnGazeEnterMeshNode != null)
        {
            OnGazeEnterMeshNode(meshNode);
        }
        else if (_modelGazeEnter != null)
        {
            _modelGazeEnter.Invoke(meshNode);
        }
    }

    public void ModelGazeExit()
    {
        if (OnGazeExitMeshNode != null)
        {
            OnGazeExitMeshNode();
        }
        else if (_modelGazeExit != null)
        {
            _modelGazeExit.Invoke();
        }
    }

    public void ModelLoaded(float modelDiameter)
    {
        OnModelLoaded?.Invoke(modelDiameter);
    }

    public void ModelTap(MeshNodeViewModel meshNode)
    {
        if (OnSelectMeshNode != null)
        {
            OnSelectMeshNode.Invoke(meshNode);
        }
        else if (_modelSelect != null)
        {
            // The fallback takes a Transform, so it receives the mesh node's transform rather than
            // the view model.
            _modelSelect.Invoke(meshNode.transform);
        }
    }

    public void ResetScale()
    {
        _resetScaleAction?.Invoke();
    }

    public void ResetOrientation()
    {
        _resetOrientation?.Invoke();
    }

    /// <summary>
    /// Overwrites all eight fallback fields in one call. A null argument clears that handler, and
    /// the guarded callers then skip it.
    /// </summary>
    public void SetActions(
        Action changeMode,
        Action showSelectMenuAction,
        Action resetScaleAction,
        Action<Transform> modelSelect,
        Action<IGazeEnterExitHandler> gazeEnter,
        Action gazeExit,
        Action<ViewDirection> viewAction,
        Action<bool, Guid, string> showMetaData, 
        Action resetOrientation)
    {
        _showSelectMenuAction = showSelectMenuAction;
        _resetScaleAction = resetScaleAction;
        _modelSelect = modelSelect;
        _modelGazeEnter = gazeEnter;
        _modelGazeExit = gazeExit;
        _viewAction = viewAction;
        _showMetaData = showMetaData;
        _resetOrientation = resetOrientation;
    }

    public void SetAnimationAvailable(bool animationAvailable)
    {
        // Keeps the local flag and the animation manager in step. PMI and product structure below
        // follow the same pattern with their own managers.
        AnimationAvailable = animationAvailable;
        BaseAnimationManager.Instance.SetAnimationAvailable(animationAvailable);
    }

    public void SetPMIAvailable(bool pmiAvailable)
    {
        PMIAvailable = pmiAvailable;
        PMIManager.Instance.SetPMIAvailable(pmiAvailable);
    }
    
    public void SetShrinkwrapAvailable(bool shrinkwrapAvailable)
    {
        // Only the flag is stored here. No other manager is told, unlike the animation and PMI
        // setters.
        ShrinkwrapAvailable = shrinkwrapAvailable;
    }

    public void SetProductStructureViewAvailable(bool available)
    {
        ProductStructureViewAvailable = available;
        ProductStructurePanel.Instance.SetPanelIsAvailable(available);
    }

    public void SetShrinkwrapMode(bool state)
    {
        // OnChangeShrinkwrapMode is invoked without a null check, so it must be registered.
        OnChangeShrinkwrapMode(state);
    }

    public void SetCommentsPartSelectMode(bool state)
    {
        OnChangeCommentsPartSelectMode?.Invoke(state);
    }

    public void SetCommentsPartAttachMode(bool state)
    {
        OnChangeCommentsPartAttachMode?.Invoke(state);
    }

    public void SetCommentsStickyNoteMode(bool state)
    {
        OnChangeCommentsStickyNoteMode?.Invoke(state);
    }

    /// <summary>
    /// A null manager clears the link through TransitionInterfaceManager.Instance when that
    /// instance exists.
    /// </summary>
    public void SetCurrentTransitionManager(TransitionManager transitionManager)
    {
        if (transitionManager == null)
        {
            if (TransitionInterfaceManager.Instance != null)
            {
                TransitionInterfaceManager.Instance.ClearLinkedTransitionManager();
            }
            return;
        }

        if (TransitionInterfaceManager.Instance != null)
        {
            TransitionInterfaceManager.Instance.SetLinkedTransitionManager(transitionManager);
        }
        else
        {
            // A non-null manager with no interface manager is only logged. The manager is not
            // stored here.
            Debug.LogError("No Transition Menu Row available");
        }
    }

    public void SetDoubleSided(bool isDoubleSided)
    {
        // Writes only on a real change, so repeated calls with the same value leave PlayerPrefs
        // untouched. The Set methods for grouping, common files, cached files, transition, layouts
        // and avatars follow the same pattern.
        if (IsDoubleSided != isDoubleSided)
        {
            IsDoubleSided = isDoubleSided;
            PlayerPrefs.SetString(DOUBLE_SIDED, isDoubleSided.ToString());
        }
    }

    public void SetCurrentBaseCADFile(CADFile cadFile)
    {
        CurrentBaseCADFile = cadFile;
        // Precondition: SetMetaDataPanel must have run first, since the panel is used without a
        // null check. Any metadata from the previous base file is cleared.
        MetaDataDisplay.ClearMetaData();
    }

    public void SetErrorDisplay(IErrorDisplay errorDisplay)
    {
        ErrorDisplay = errorDisplay;
    }

    public void SetFixedModelOrigin(bool isFixed)
    {
        // Not persisted, so each launch starts with a non-fixed origin.
        if (IsFixedOrigin != isFixed)
        {
            IsFixedOrigin = isFixed;
        }
    }

    public void SetInteractionMenuActive(bool isActive)
    {
        // Forwards straight to InteractionMenuManager. No state is kept here.
        InteractionMenuManager.Instance.SetInteractionMenuActiveState(isActive);
    }

    public void SetIsGroupedByProject(bool isOn)
    {
        if (IsGroupedByProject != isOn)
        {
            IsGroupedByProject = isOn;
            PlayerPrefs.SetString(GROUP_PROJECT, IsGroupedByProject.ToString());
        }
    }

    public void SetIsShowingCommonFiles(bool isOn)
    { 
        if (IsShowingCommonFiles != isOn)
        {
            IsShowingCommonFiles = isOn;
            PlayerPrefs.SetString(SHOW_COMMON, IsShowingCommonFiles.ToString());
        }
    }

    public void SetIsShowingCachedFilesOnly(bool isOn)
    {
        if (IsShowingCachedFilesOnly != isOn)
        {
            IsShowingCachedFilesOnly = isOn;
            PlayerPrefs.SetString(SHOW_CACHED_FILES_ONLY, IsShowingCachedFilesOnly.ToString());
        }
    }

    public void SetMenus(IModelSelection modelSelection)
    {
        ModelSelectionMenu = modelSelection;
    }

    public void SetMetaDataPanel(MetaDataPanelViewModel metaDataDisplay)
    {
        MetaDataDisplay = metaDataDisplay;
    }

    public void SetProgressIndicator(IProgressIndicator progressIndicator)
    {
        ProgressIndicator = progressIndicator;
    }

    public void SetSectioningMode(bool state)
    {
        IsSectioningMode = state;
        // The flag is updated before the callback. The callback is invoked without a null check,
        // so it must be registered.
        OnChangeSectionMode(state);
    }

    public void SetSwapMaterialVisibility(bool state)
    {
        // Only notifies listeners. IsSwapMaterialMode is set separately by SetSwapMaterialMode.
        OnChangeSwapMaterialMode?.Invoke(state);
    }

    public void SetSwapMaterialMode(bool state)
    {
        IsSwapMaterialMode = state;
    }

    public void SetTransitionMode(bool state)
    {
        if (IsTransitionMode != state)
        {
            IsTransitionMode = state;
            PlayerPrefs.SetString(TRANSITION_CLIP, IsTransitionMode.ToString());
        }
    }

    public void SetLayoutsLoadAsComponentOnByDefault(bool state)
    {
        if (IsLayoutsLoadAsComponentOnByDefault != state)
        {
            IsLayoutsLoadAsComponentOnByDefault = state;
            PlayerPrefs.SetString(LAYOUTS_LOAD_AS_COMPONENT_ON_BY_DEFAULT, IsLayoutsLoadAsComponentOnByDefault.ToString());
        }
    }

    public void SetLayoutsGroupByProjectOnByDefault(bool state)
    {
        if (IsLayoutsGroupByProjectOnByDefault != state)
        {
            IsLayoutsGroupByProjectOnByDefault = state;
            PlayerPrefs.SetString(LAYOUTS_GROUP_BY_PROJECT_ON_BY_DEFAULT, IsLayoutsGroupByProjectOnByDefault.ToString());
        }
    }

    public void SetView(ViewDirection direction)
    {
        _viewAction?.Invoke(direction);
    }
    
    public void ShowMenu()
    {
        OnShowMenu?.Invoke();
    }

    public void ShowMetaData(Guid id, string instance)
    {
        // Always requests showing, for the given assembly ID and instance name.
        _showMetaData?.Invoke(true, id, instance);
    }

    public void SetShowMetaDataVisibility(bool isShowing = true)
    {
        // Targets the current AssemblyManager's ID and name, so the show-or-hide request applies
        // to the loaded assembly rather than to one instance.
        _showMetaData?.Invoke(isShowing, AssemblyManager.Instance.Id, AssemblyManager.Instance.Name);
    }

    public void SetShowMetaDataMode(bool state)
    {
        IsShowInfoMode = state;
    }

    public void ShowModelSelection()
    {
        // The menu mode switches to SelectModel only when a handler exists, so the menu state
        // never claims a selection screen that wasn't shown.
        if (_showSelectMenuAction != null)
        {
            _showSelectMenuAction.Invoke();
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SelectModel);
        }
    }

    public void StartAuthoringMode()
    {
        OnStartAuthoringMode();
    }

    public void UseCustomWebService(string url)
    {
        // Leaving local mode and a URL change share one flag, so OnSettingsChanged fires at most
        // once per call. Calling twice with the same URL fires it only the first time.
        var changed = false;
        if (IsLocalMode)
        {
            changed = true;
            IsLocalMode = false;
            PlayerPrefs.SetString(LOCAL_MODE, Boolean.FalseString);
        }

        if (CustomUrl != url)
        {
            changed = true;
            CustomUrl = url;
            PlayerPrefs.SetString(CUSTOM_URL, url);
        }

        if (changed)
        {
            OnSettingsChanged?.Invoke();
        }
    }

    public void UseDefaultWebService()
    {
        var changed = false;
        if (IsLocalMode)
        {
            changed = true;
            IsLocalMode = false;
            PlayerPrefs.SetString(LOCAL_MODE, Boolean.FalseString);
        }

        // Resetting an already-default, non-local service changes nothing and raises no event.
        if (!String.IsNullOrEmpty(CustomUrl))
        {
            changed = true;
            CustomUrl = string.Empty;
            PlayerPrefs.DeleteKey(CUSTOM_URL);
        }

        if (changed)
        {
            OnSettingsChanged?.Invoke();
        }
    }
    public void SetDefaultLayoutDetails(string modelID, string experienceName)
    {
        DefaultLayoutModelID = modelID;
        DefaultLayoutExperienceName = experienceName;
    }

    public void SetPlayerHeight(float height)
    {
        // Compares floats exactly and saves only a differing value. The height is stored in
        // metres.
        if (PlayerHeight != height)
        {
            PlayerHeight = height;
            PlayerPrefs.SetFloat(PLAYER_HEIGHT, PlayerHeight);
        }
    }

    public void SetHeightUnits(bool isUsingMetric)
    {
        // Written on every call, with no change check.
        UsingMetric = isUsingMetric;
        PlayerPrefs.SetString(USING_METRIC, UsingMetric.ToString());
    }

    /// <summary>
    /// Formats the saved height. Metric gives two decimals, e.g. 1.75 becomes "1.75m". Imperial
    /// turns 1.75 m into 68.90 in, then 5 whole feet with 8.90 in left over, shown as 5'8".
    /// </summary>
    public string GetHeightStringFromPlayerPrefs()
    {
        if (UsingMetric)
        {
            // just return height with 2 decimals
            return $"{this.PlayerHeight:F2}m";
        }

        // convert to inches
        var inHeight = this.PlayerHeight * METRES_TO_INCHES;
        // inches to feet: 12 inch = 1 foot
        var feet = (int)(inHeight / 12);
        // remove whole feet, leaving inches
        var inches = (int)(inHeight % 12);

        // Both parts are truncated, not rounded. For example, 1.80 m is 70.87 in, which gives
        // 5'10".
        return $"{feet}\'{inches}\"";
    }

    /// <summary>
    /// Same formatting as GetHeightStringFromPlayerPrefs, but for any height and unit choice
    /// instead of the saved ones.
    /// </summary>
    public string GetHeightString(bool useMetric, float heightInMetres)
    {
        if (useMetric)
        {
            // just return height with 2 decimals
            return $"{heightInMetres:F2}m";
        }

        // convert to inches
        var inHeight = heightInMetres * METRES_TO_INCHES;
        // inches to feet: 12 inch = 1 foot
        var feet = (int)(inHeight / 12);
        // remove whole feet, leaving inches
        var inches = (int)(inHeight % 12);

        return $"{feet}\'{inches}\"";
    }

    public void SetPlayerManagerReadyStatus(bool ready, PlayerManager playerManager = null)
    {
        PlayerManagerReady = ready;
        // (true, manager) raises the event with that manager. (true, null) only sets the flag.
        // (false, anything) raises it with the given argument, null by default.
        if (playerManager != null || !ready)
        {
            OnPlayerManagerReady?.Invoke(playerManager);
        }
    }

    public void SetNavigationModeHintText(TMPro.TextMeshProUGUI hintText)
    {
        NavigationModeHintText = hintText;
        // Kept here and also forwarded to the desktop navigation behaviour.
        NavigationBehaviourDesktop.Instance.SetNavigationModeHintText(hintText);
    }

    public void SetPointerTooltip(TooltipViewModel pointerTooltip)
    {
        PointerTooltip = pointerTooltip;
    }

    public void HideSceneryBounds(bool isHidden)
    {
        IsHideSceneryBounds = isHidden;
    }

    /// <summary>
    /// Update player prefs and any bound properties
    /// which may have been changed somewhere other in the code
    /// </summary>
    /// <param name="pref"></param>
    /// <param name="value"></param>
    public void UpdateSettingsProperty(string pref, bool value)
    {
        // Only the transition, double-sided and metric keys are handled. The property changes
        // without the Set methods' change check and raises no event.
        switch (pref)
        {
            case TRANSITION_CLIP:
            {
                IsTransitionMode = value;
                break;
            }
            case DOUBLE_SIDED:
            {
                IsDoubleSided = value;
                break;
            }
            case USING_METRIC:
            {
                UsingMetric = value;
                break;
            }
            default:
            {
                // An unknown key is logged and returns early, so nothing is written to
                // PlayerPrefs.
                Debug.LogError($"PlayerPref {pref} isn't handled in UpdateSettingsProperty");
                return;
            }
        }

        // Saved as bool.ToString text, the same format the constructor parses, even when the value
        // is unchanged.
        PlayerPrefs.SetString(pref, value.ToString());
    }

    public void UpdateSettingsProperty(string pref, int value)
    {
        Debug.LogError($"PlayerPref {pref} isn't handled in UpdateSettingsProperty");
    }

    /// <summary>
    /// Update player prefs and any bound properties
    /// which may have been changed somewhere other in the code
    /// </summary>
    /// <param name="pref"></param>
    /// <param name="value"></param>
    public void UpdateSettingsProperty(string pref, float value)
    {
        // Only the player-height key is accepted. Its value is stored as given, in metres and
        // unclamped.
        if (pref == PLAYER_HEIGHT)
        {
            PlayerHeight = value;
        }
        else
        {
            Debug.LogError($"PlayerPref {pref} isn't handled in UpdateSettingsPropety");
            return;
        }

        PlayerPrefs.SetFloat(pref, value);
    }

    public void ToggleFullscreenMode()
    {
        // Exclusive fullscreen goes to windowed. Any other mode, including borderless fullscreen,
        // goes to exclusive.
        if (Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen)
        {
            Screen.fullScreenMode = FullScreenMode.Windowed;
        }
        else
        {
            Screen.fullScreenMode = FullScreenMode.ExclusiveFullScreen;
        }
    }

    public void SetDefaultHighlightColor(Color color, bool recordValue)
    {
        // The in-memory colour always changes. recordValue only controls whether it is also saved.
        _defaultHighlightColor = color;
        if (recordValue)
        {
            // ToHtmlStringRGB drops alpha. Cyan, for example, is stored as "#00FFFF".
            var colorHex = "#" + ColorUtility.ToHtmlStringRGB(color);
            PlayerPrefs.SetString("DefaultHighlightColor", colorHex);
        }
    }

    public void ClearDefaultHighlightColor(Color color)
    {
        _defaultHighlightColor = color;
        // Resets the in-memory colour to the supplied one and removes the saved value if there is
        // one.
        if (PlayerPrefs.HasKey("DefaultHighlightColor"))
        {
            PlayerPrefs.DeleteKey("DefaultHighlightColor");
        }
    }

    public void SetIsShowingAvatars(bool isOn)
    {
        // Same change-then-save pattern as the other persisted toggles. Defaults to true on first
        // launch.
        if (IsShowingAvatars != isOn)
        {
            IsShowingAvatars = isOn;
            PlayerPrefs.SetString(SHOW_AVATARS, IsShowingAvatars.ToString());
        }
    }

    /// <summary>
    /// Static fields initialise in textual order, so this runs after the other static initialisers.
    /// The constructor's PlayerPrefs reads happen on the first use of the class.
    /// </summary>
    private static ApplicationManager _instance = new ApplicationManager();
}
