/*
 * Runs the interaction menu canvas as a singleton. In Awake it captures the canvas components and
 * the row list and applies the saved interface scale; after the first frame ends it re-enters the
 * stored menu mode and override state. Menu modes set the canvas render mode and choose whether
 * the row grid or the select model panel is visible. SetMenuActive fades the whole canvas through
 * one tracked coroutine shared by FadeIn and FadeOut. Rows are registered for sizing and
 * colouring, named toggle groups make toggles exclusive when one is switched on, and other objects
 * attach panels by reparenting them under its containers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Solrelia.InteractionMenu;
using Solrelia.ModelManipulation;
using Solrelia.Panels;
using UnityEngine;
using UnityEngine.UI;

public class InteractionMenuManager : MonoBehaviour
{
    #region Inspector Variables
    /// <summary>
    /// PlayerPrefs key under which the interface scale is read in Initialise and written on every
    /// set.
    /// </summary>
    private const string INTERFACE_SCALING_PREF_KEY = "InterfaceScalingValue";

    [SerializeField] private GameObject _interactionMenuCanvasGO = null;
	[SerializeField] private Transform _gridContainer = null;
    [SerializeField] private Transform _overlayPanelContainer = null;
    [SerializeField] private Transform _coreUIPaddingTransform = null;

    [Header("View Models")]
    [SerializeField] private XR.ModelSelect.SelectModelViewModel _selectModelVM = null;
	[SerializeField] private XR.General.ProgressPanelViewModel _progressPanelVM = null;
    [SerializeField] private XR.General.ErrorPanelViewModel _errorPanelVM = null;
    [SerializeField] private SaveSessionViewModel _saveSessionVM = null;
    [SerializeField] private XR.General.MessagePanelViewModel _messagePanelVM = null;

    [Header("Fade Animation Settings")]
    [SerializeField] private AnimationCurve _fadeInCurve = null;
    [SerializeField] private float _fadeInTime;
    [SerializeField] private AnimationCurve _fadeOutCurve = null;
    [SerializeField] private float _fadeOutTime;

    [Header("Menu Sizes")]
    [SerializeField] private bool _overrideCellSizeOnStart = false;
    [SerializeField] private Vector2 _gridCellSize = new Vector2(100, 100);

    [SerializeField] private float _gridCellSpacing = 10;
    [SerializeField] private float _selectableDisabledAlpha = 0.3f;
    [SerializeField] private float _rowDisabledAlpha = 0.3f;

    /// <summary>
    /// Scales the fade clock: elapsed time grows by deltaTime times this value, so with 1.5 a fade
    /// time of 0.6 finishes after about 0.4 real seconds.
    /// </summary>
    [SerializeField] private float _menuSpeedMultiplier = 1.5f;

    [Header("Menu Colors")]
    [SerializeField] private bool _overrideColorsOnStart = false;
    [SerializeField] private ColorPalette _currentColorPalette = null;

    [Header("Question Dialogue View Model")] 
    [SerializeField] private QuestionDialogViewModel _questionDialogVM = null;

    [Header("SolreliaRE Specific")]

    [SerializeField] private TextMeshProUGUI _navigationModeHintText =null;
    [SerializeField] private TooltipViewModel _modelTooltipVM = null;

    [SerializeField] private FPSViewModel _fpsVM = null;
    
    [SerializeField] private GraphicRaycaster _graphicRaycaster = null;
    [SerializeField] private RectTransform _coreUIPadding = null;
    [SerializeField] private Transform _topCenterGroup = null;
    
    #endregion
    
    #region Public Variables

    /// <summary>
    /// Assigned in Initialise from Awake, so it is null until this component has woken.
    /// </summary>
    public static InteractionMenuManager Instance { get; private set; }

    public IModelSelection SelectModelPanel => _selectModelVM;

    public XR.ModelSelect.SelectModelViewModel SelectModelViewModel => _selectModelVM;

    public XR.General.IProgressIndicator ProgressIndicatorInterface => _progressPanelVM;
    
    public XR.General.IErrorDisplay ErrorDisplayInterface => _errorPanelVM;

    public XR.General.MessagePanelViewModel MessagePanelViewModel => _messagePanelVM;

    public SaveSessionViewModel SaveSessionVM => _saveSessionVM;

    public Vector2 GridCellSize => _gridCellSize;
    public ColorPalette CurrentColorPalette => _currentColorPalette;
    public float SelectableDisabledAlpha => _selectableDisabledAlpha;
    public float RowDisabledAlpha => _rowDisabledAlpha;

    public AnimationCurve FadeInCurve => _fadeInCurve;
    public float FadeInTime => _fadeInTime;
    public AnimationCurve FadeOutCurve => _fadeOutCurve;
    public float FadeOutTime => _fadeOutTime;

    public InteractionMenuMode InteractionMenuMode => _currentMenuMode;

    public InteractionMenuOverrideState MenuOverrideState => _currentMenuOverrideState;
    public FadeState CurrentFadeState => _currentFadeState;
    
    public QuestionDialogViewModel QuestionDlg => _questionDialogVM;

    /// <summary>
    /// Set by PrepareCanvasSettings during Initialise; EnterNewMenuMode and
    /// OnSpectatingStateChanged change its render mode and need it assigned.
    /// </summary>
    public Canvas CoreUICanvas { get; private set; }

    public RectTransform CoreUIPadding => _coreUIPadding;

    
    
    #endregion

    #region Private Variables

    /// <summary>
    /// Starts as NoInteraction; LateStart re-enters whichever mode is stored here, including one
    /// set before the first frame ended.
    /// </summary>
    private InteractionMenuMode _currentMenuMode = InteractionMenuMode.NoInteraction;

    private InteractionMenuOverrideState _currentMenuOverrideState = InteractionMenuOverrideState.None;
	
    private FadeState _currentFadeState = FadeState.FullyHidden;

    private CanvasGroup _allCanvasGroup = null;
	private VerticalLayoutGroup _gridContainerVerticalLG = null;
    
    /// <summary>
    /// Gates ToggleMenuActiveState; EnterNewMenuMode sets it true and only the NoInteraction mode
    /// turns it back off.
    /// </summary>
    private bool _canShowMenu;

    private bool _hasInitialised = false;

    private Transform _cameraTransform = null;

    private List<InteractionMenuRow> _menuRows;
	
    /// <summary>
    /// Maps a group key to toggles that act exclusively; lists passed in by callers are stored as
    /// the same list objects, so later changes to them change the group.
    /// </summary>
    private Dictionary<string, List<InteractionMenuToggle>> _toggleGroupsDict = new Dictionary<string, List<InteractionMenuToggle>>();

    private InteractionMenuRow _currentDisplayedPanelRow = null;

    private float _interfaceScalingValue = 1f;

    private CanvasScaler _canvasScaler = null;

    /// <summary>
    /// Unscaled reference resolution captured once, so repeated scaling multiplies the original
    /// value instead of compounding.
    /// </summary>
    private Vector2 _baseInterfaceRefResolution = Vector2.zero;

    /// <summary>
    /// The running fade, kept so a new SetMenuActive call can stop it before starting another;
    /// FadeIn and FadeOut clear it when they finish.
    /// </summary>
    private Coroutine _currentFadeCoroutine = null;
    
    #endregion
    
    #region Delegates

    /// <summary>
    /// Invoked at the end of Start, after the optional size and colour overrides are applied.
    /// </summary>
    public Action OnReady;
    public Action<InteractionMenuMode> MenuModeChanged;
    public Action<ExclusiveMenuRowType,bool> ExclusiveMenuRowStateChanged;

    public Action<InteractionMenuOverrideState> MenuOverrideStateChanged;

    public Action<bool> SpectatingStateChanged;

    #endregion
    
    #region Public Methods

	/// <summary>
	/// Setting this goes through SetInterfaceScaling, which also rescales the canvas and saves the
	/// value.
	/// </summary>
	public float InterfaceScalingValue
    {
        get
        {
            return _interfaceScalingValue;
        }
        set
        {
            SetInterfaceScaling(value);
        }
    }
    #endregion

    #region Private Methods

	private void Initialise ()
	{
		// Repeated calls do nothing once the first has completed.
		if (!_hasInitialised)
		{
            Instance = this;

            _cameraTransform = Camera.main.transform;

            _allCanvasGroup = _interactionMenuCanvasGO.GetComponent<CanvasGroup>();
            _canvasScaler = _interactionMenuCanvasGO.GetComponent<CanvasScaler>();
            _gridContainerVerticalLG = _gridContainer.GetComponent<VerticalLayoutGroup>();

            // The base resolution must be read, and the scaler fetched, before the scaling setter
            // runs, because SetInterfaceScaling uses both. With no saved value the scale is 1.25,
            // so a 1920x1080 base becomes 2400x1350.
            _baseInterfaceRefResolution = _canvasScaler.referenceResolution;
            InterfaceScalingValue = PlayerPrefs.GetFloat(INTERFACE_SCALING_PREF_KEY, 1.25f);

            // Rows must be registered here so UpdateCellSizes and UpdateMenuColors in Start can
            // reach them.
            UpdateMenuRowList();

            ApplicationManager.Instance.SetNavigationModeHintText(_navigationModeHintText);
            ApplicationManager.Instance.SetPointerTooltip(_modelTooltipVM);
            _modelTooltipVM.ShowTooltip(" ");

            // Must run before LateStart, since EnterNewMenuMode reads CoreUICanvas.
            PrepareCanvasSettings();

            _hasInitialised = true;
        }
	}

	private void Awake () 
	{
        Initialise();
    }

    private void Start ()
    {
        if (_overrideCellSizeOnStart)
        {
            UpdateCellSizes();
        }
        
        if (_overrideColorsOnStart)
        {
            UpdateMenuColors();
        }

        if (OnReady != null)
        {
            OnReady.Invoke();
        }

	    StartCoroutine(LateStart());
    }

    private void OnDestroy()
    {
    }

	/// <summary>
	/// Waits until the end of the first frame, then applies the stored mode and override state,
	/// firing their change events once startup has finished.
	/// </summary>
	IEnumerator LateStart()
	{
		yield return new WaitForEndOfFrame();
		EnterNewMenuMode(_currentMenuMode);
        EnterNewMenuOverrideState(_currentMenuOverrideState);
    }

    public void AddMenuRowRelativeToBottom(InteractionMenuRow newRow, int rowsFromBottom)
    {
        // The index is taken from the child count before reparenting: with 5 children,
        // rowsFromBottom 0 gives index 5 and puts a new row last, while 1 gives 4 and puts it
        // above the last existing row.
        AddMenuRowAtPosition(newRow, _gridContainer.childCount - rowsFromBottom);
    }

    public void AddMenuRowRelativeToTop(InteractionMenuRow newRow, int rowsFromTop)
    {
        AddMenuRowAtPosition(newRow, rowsFromTop);
    }

    /// <summary>
    /// Reparents without keeping world position, colours the row with the current palette,
    /// registers it once in _menuRows and initialises it on every call, even when it is already
    /// registered.
    /// </summary>
    private void AddMenuRowAtPosition(InteractionMenuRow newRow, int siblingIndex)
    {
        newRow.transform.SetParent(_gridContainer, false);
        newRow.transform.SetSiblingIndex(siblingIndex);

        newRow.SetRowColors(_currentColorPalette);
        
        if (!_menuRows.Contains(newRow))
        {
            _menuRows.Add(newRow);
        }

        newRow.Initialise();
    }

    
    public void SetMenuRowRelativeToBottom(InteractionMenuRow newRow, int rowsFromBottom)
    {
        SetMenuRowAtPosition(newRow, _gridContainer.childCount - rowsFromBottom);
    }

    public void SetMenuRowRelativeToTop(InteractionMenuRow newRow, int rowsFromTop)
    {
        SetMenuRowAtPosition(newRow, rowsFromTop);
    }
    
    /// <summary>
    /// Only moves the row; unlike AddMenuRowAtPosition it neither colours, registers nor
    /// initialises it, so a row not already in _menuRows is skipped by UpdateCellSizes and
    /// UpdateMenuColors.
    /// </summary>
    private void SetMenuRowAtPosition(InteractionMenuRow newRow, int siblingIndex)
    {
        newRow.transform.SetParent(_gridContainer, false);
        newRow.transform.SetSiblingIndex(siblingIndex);
    }

    /// <summary>
    /// Rebuilds the list from direct children of the grid container, skipping children without an
    /// InteractionMenuRow, and initialises each row found.
    /// </summary>
    private void UpdateMenuRowList()
    {
        _menuRows = new List<InteractionMenuRow>();

        foreach (Transform child in _gridContainer)
        {
            InteractionMenuRow row = child.GetComponent<InteractionMenuRow>();

            if (row != null)
            {
                _menuRows.Add(row);
                row.Initialise();
            }
        }
    }

    public void CreateInteractionToggleGroup(string groupKey, List<InteractionMenuToggle> interactionToggles = null)
	{
        if (_toggleGroupsDict == null)
        {
            _toggleGroupsDict = new Dictionary<string, List<InteractionMenuToggle>>();
        }

	    // A duplicate key logs an error and leaves the existing group unchanged.
	    if (_toggleGroupsDict.ContainsKey(groupKey))
	    {
	        Debug.LogErrorFormat("Key {0} already exists in dictionary of Interaction Toggle Groups, not adding {1} element", groupKey, interactionToggles != null ? interactionToggles.Count : 0);
	        return;
        }

	    if (interactionToggles == null)
	    {
	        interactionToggles = new List<InteractionMenuToggle>();
        }
        
        _toggleGroupsDict.Add(groupKey, interactionToggles);
    }

    public void AddToInteractionToggleGroup(string groupKey, InteractionMenuToggle interactionToggle)
    {
        AddToInteractionToggleGroup(groupKey, new List<InteractionMenuToggle>() {interactionToggle});
    }

    public void AddToInteractionToggleGroup(string groupKey, List<InteractionMenuToggle> interactionToggles)
    {
        if (_toggleGroupsDict == null)
        {
            _toggleGroupsDict = new Dictionary<string, List<InteractionMenuToggle>>();
        }

	    // An unknown key creates the group from the given list itself; a known key appends with no
	    // duplicate check, so the same toggle can end up in a group twice.
	    if (!_toggleGroupsDict.ContainsKey(groupKey))
	    {
            _toggleGroupsDict.Add(groupKey, interactionToggles);
	    }
	    else
        {
            _toggleGroupsDict[groupKey].AddRange(interactionToggles);
        }
    }

    public void RemoveInteractionToggleGroup(string groupKey)
    {
        if (_toggleGroupsDict.ContainsKey(groupKey))
        {
            _toggleGroupsDict.Remove(groupKey);
        }
        else
	    {
	        Debug.LogErrorFormat("Attempting to remove toggle group with key \"{0}\", but this key does not exist", groupKey);            
        }
    }

    public void RemoveFromInteractionToggleGroup(string groupKey, InteractionMenuToggle interactionToggle)
    {
        RemoveFromInteractionToggleGroup(groupKey, new List<InteractionMenuToggle>() {interactionToggle});
    }
    
    /// <summary>
    /// List.Remove drops only the first match for each toggle. A group emptied this way is deleted,
    /// so a later removal with that key logs the missing key error.
    /// </summary>
    public void RemoveFromInteractionToggleGroup(string groupKey, List<InteractionMenuToggle> interactionToggles)
    {
        if (_toggleGroupsDict.ContainsKey(groupKey))
        {
            foreach (InteractionMenuToggle toggleToRemove in interactionToggles)
            {
                _toggleGroupsDict[groupKey].Remove(toggleToRemove);
            }

            if (_toggleGroupsDict[groupKey].Count == 0)
            {
                _toggleGroupsDict.Remove(groupKey);
            }
        }
        else
        {
            Debug.LogErrorFormat("Attempting to remove toggle group with key \"{0}\", but this key does not exist", groupKey);            
        }
    }
    
    /// <summary>
    /// Only a toggle switching on affects the group: every other member is switched off, e.g.
    /// pressing t2 on in {t1, t2, t3} turns t1 and t3 off. Switching off, or an unknown key,
    /// changes nothing.
    /// </summary>
    public void OnGroupedTogglePressed(string groupKey, InteractionMenuToggle pressedToggle, bool toggleState)
    {
        if (!_toggleGroupsDict.ContainsKey(groupKey))
        {
            return;
        }

        if (toggleState)
        {
            foreach (InteractionMenuToggle interactionToggle in _toggleGroupsDict[groupKey])
            {
                if (interactionToggle != pressedToggle)
                {
                    interactionToggle.SetToggleState(false, false);
                }
            }
        }
    }

    public void TurnOffAllInInteractionToggleGroup(string groupKey)
    {
        if (!_toggleGroupsDict.ContainsKey(groupKey))
        {
            return;
        }
        
        foreach (InteractionMenuToggle interactionToggle in _toggleGroupsDict[groupKey])
        {
            interactionToggle.SetToggleState(false, false);            
        }
    }
    
    /// <summary>
    /// This public path hides any desktop tooltip before changing mode; LateStart calls
    /// EnterNewMenuMode directly.
    /// </summary>
    public void SetInteractionMenuMode(InteractionMenuMode newMenuMode)
    {
        if (TooltipManagerDesktop.Instance != null)
        {
            TooltipManagerDesktop.Instance.HideTooltip();
        }
        EnterNewMenuMode(newMenuMode);
    }
    
    private void EnterNewMenuMode(InteractionMenuMode newMenuMode)
    {
        // Set before the switch so every mode except NoInteraction allows toggling.
        _canShowMenu = true;
        _currentMenuMode = newMenuMode;

        // Only PanoramicImages renders as a screen space overlay; every other mode puts the canvas
        // back in world space.
        RenderMode targetRenderMode = RenderMode.WorldSpace;
        if (_currentMenuMode == InteractionMenuMode.PanoramicImages)
        {
            targetRenderMode = RenderMode.ScreenSpaceOverlay;
        }

        if (CoreUICanvas.renderMode != targetRenderMode)
        {
            CoreUICanvas.renderMode = targetRenderMode;
        }
        
        // Listeners are notified before the visibility changes below are applied.
        if (MenuModeChanged != null)
        {
            MenuModeChanged.Invoke(_currentMenuMode);
        }
        
        switch (_currentMenuMode)
        {
            case InteractionMenuMode.NoInteraction:
            {
                _canShowMenu = false;
                SetMenuActive(false);
                XR.ModelSelect.ListingManager.Instance.ResetListingManagerState();
            }
            break;
            case InteractionMenuMode.SelectModel:
            {
	            SetInteractionMenuActiveState(false);
                SetMenuActive(true);
            }
            break;
            // In these modes SetMenuActive(true) shows the grid because the mode is not
            // SelectModel, so the grid is hidden after it; swapping the two calls would leave the
            // rows visible.
            case InteractionMenuMode.SingleUserGuides:
            {
                SetMenuActive(true);
	            SetInteractionMenuActiveState(false);
            }
            break;
            case InteractionMenuMode.PanoramicImages:
            {
                SetMenuActive(true);
                SetInteractionMenuActiveState(false);
            }
            break;
            case InteractionMenuMode.MultiUserConnecting:
            {
	            SetMenuActive(true);
            SetInteractionMenuActiveState(false);
            }
            break;
            default:
            {
                SetMenuActive(true);
                break;
            }
        }
    }

    public void SetInteractionMenuModeOverride(InteractionMenuOverrideState newMenuModeOverride)
    {
        EnterNewMenuOverrideState(newMenuModeOverride);
    }

    private void EnterNewMenuOverrideState(InteractionMenuOverrideState newMenuMode)
    {
        Debug.Log("Enterring Interaction Menu Override State: " + newMenuMode.ToString());
        // Stores the state and notifies listeners; the switch cases below are empty and change
        // nothing further.
        _currentMenuOverrideState = newMenuMode;
        if (MenuOverrideStateChanged != null)
        {
            MenuOverrideStateChanged(_currentMenuOverrideState);
        }

        switch (_currentMenuOverrideState)
        {
            case InteractionMenuOverrideState.None:
            {
            }
            break;
            case InteractionMenuOverrideState.LayoutComponentManipulationAnalysis:
            {
            }
            break;
            case InteractionMenuOverrideState.ComponentAnimationSetup:
            {
            }
                break;
        }
    }

    
    /// <summary>
    /// Toggles the active state of the Interaction Menu Canvas
    /// </summary>
    private void ToggleMenuActiveState()
    {
        if (!_canShowMenu)
        {
            return;
        }

        // A canvas that is active but fading out counts as hidden, so toggling during a fade-out
        // brings the menu back.
        if (_interactionMenuCanvasGO.activeInHierarchy && _currentFadeState != FadeState.FadingOut)
        {
            SetMenuActive(false);
        }
        else
        {
            SetMenuActive(true);
        }
    }

    /// <summary>
    /// Shows or hides the menu with a fade
    /// </summary>
    public void SetMenuActive(bool active)
    {
        // Only one fade runs at a time; the stopped fade leaves alpha and fade state as they were,
        // which FadeIn and FadeOut read to resume a reversed fade.
        if (_currentFadeCoroutine != null)
        {
            StopCoroutine(_currentFadeCoroutine);
        }

        if (active)
        {
            // Showing enables exactly one of the select model panel or the row grid, chosen by the
            // current mode, and then activates the canvas.
            if (_currentMenuMode == InteractionMenuMode.SelectModel)
            {
                SetInteractionMenuActiveState(false);
                SetSelectModelPanelActiveState(true);
            }
            else
            {
                SetSelectModelPanelActiveState(false);
                SetInteractionMenuActiveState(true);
            }
            
            _interactionMenuCanvasGO.SetActive(true);
            _currentFadeCoroutine = StartCoroutine(FadeIn());
        }
        else
        {
	        // Coroutines cannot start on an inactive GameObject, so hiding while this object is
	        // inactive or destroyed starts no fade and leaves the canvas as it is.
	        if (this != null && gameObject.activeInHierarchy)
	        {
		        _currentFadeCoroutine = StartCoroutine(FadeOut());
	        }
        }
    }

    /// <summary>
    /// Sets the visibility of the Interaction Menu Row Container
    /// </summary>
    /// <param name="active"></param>
	public void SetInteractionMenuActiveState(bool active)
    {
        _gridContainer.gameObject.SetActive(active);
    }
    
    /// <summary>
    /// Sets the visibility of the Select Model Panel
    /// </summary>
    /// <param name="active"></param>
    public void SetSelectModelPanelActiveState(bool active)
    {
        _selectModelVM.gameObject.SetActive(active);
        if (active)
        {
	        // Showing the panel also hands the progress panel to ApplicationManager and updates
	        // the listing state.
	        ApplicationManager.Instance.SetProgressIndicator(_progressPanelVM);
            _selectModelVM.SetListingManagerState();
        }
    }
    
    /// <summary>
    /// Toggles the visiblity of all ui elements registered with the panels manager
    /// </summary>
	public void SetPanelsDisplayActiveState(bool active)
    {
        PanelsManager.Instance.SetPanelsDisplayActiveState(active);
    }
    
    /// <summary>
    /// Sets the currnetly displayed panel row. This is the row that shows when a toggle is switched on.
    /// </summary>
    /// <param name="currentPanelRow">The row corresponding to the currently displayed panel(s)</param>
    public void SetCurrentDisplayedPanelRow(InteractionMenuRow currentPanelRow)
    {
        // The previous row's exclusive toggle is switched off even when the same row is passed
        // again.
        if (_currentDisplayedPanelRow != null)
        {
            _currentDisplayedPanelRow.LinkedQuickSelectable.SetExclusiveToggleState(false);
        }
        _currentDisplayedPanelRow = currentPanelRow;
    }

    /// <summary>
    /// Sets the previous panel rows to invisible, that is, hides the previously displayed panel row / rows.
    /// </summary>
    public void HideCurrentDisplayedPanelRow()
    {
        // The row is hidden but stays recorded as current; only the layout add row also has its
        // exclusive toggle cleared here.
        if (_currentDisplayedPanelRow != null)
        {
            _currentDisplayedPanelRow.HideMenuRow(false);

            if (_currentDisplayedPanelRow == MenuRowLayoutAdd.Instance)
            {
                MenuRowLayoutAdd.Instance.LinkedQuickSelectable.SetExclusiveToggleState(false);
            }
        }
    }
    
    /// <summary>
    /// Links an external panel to the overlay panel container. This a generic container for any types of panels that contain overlay elements - e.g. the change log panel, layouts, display options etc... This is different to ui panels.
    /// </summary>
    /// <param name="panel"></param>
    public void LinkNewOverlayPanel(Transform panel)
    {
        // Reparents without keeping world position, so the panel takes its placement from the
        // container.
        panel.SetParent(_overlayPanelContainer, false);
    }

    public void LinkNewGenericInterfaceElement(Transform interfaceElement)
    {
        interfaceElement.SetParent(_coreUIPaddingTransform, false);
    }

    /// <summary>
    /// Smoothly fads the entire menu in over time
    /// </summary>
    private IEnumerator FadeIn()
    {
        float startAlpha = _allCanvasGroup.alpha;
        float elapsedTime = 0;
        float maxTime = _fadeInTime;

        // When reversing a fade-out, the clock starts in proportion to the current alpha: alpha
        // 0.4 with a fade-in time of 0.5 starts at 0.2, so the remaining fade is shorter.
        if (_currentFadeState == FadeState.FadingOut)
        {
            elapsedTime = Mathf.Lerp(0, maxTime, startAlpha);
        }

        _currentFadeState = FadeState.FadingIn;
        // The loop also ends if another fade changes the state. Completion is checked after the
        // yield, and alpha is then snapped to exactly 1.
        while (_currentFadeState == FadeState.FadingIn)
        {
            elapsedTime += (Time.deltaTime * _menuSpeedMultiplier);
            _allCanvasGroup.alpha = Mathf.Lerp(0, 1, _fadeInCurve.Evaluate(elapsedTime / maxTime));
            yield return null;

            if (elapsedTime >= maxTime)
            {
                _allCanvasGroup.alpha = 1f;
                _currentFadeState = FadeState.FullyVisible;
                _currentFadeCoroutine = null;
                break;
            }
        }
    }


    /// <summary>
    /// Smoothly fds the entire menu out over a specified time.
    /// </summary>
    private IEnumerator FadeOut()
    {
        float startAlpha = _allCanvasGroup.alpha;
        float elapsedTime = 0;
        float maxTime = _fadeOutTime;

        if (_currentFadeState == FadeState.FadingIn)
        {
            // Reversing a fade-in starts the clock at maxTime times (1 - alpha): alpha 0.25 with a
            // fade-out time of 1 starts at 0.75.
            elapsedTime = Mathf.Lerp(maxTime, 0, startAlpha);
        }

        _currentFadeState = FadeState.FadingOut;
        while (_currentFadeState == FadeState.FadingOut)
        {
            elapsedTime += (Time.deltaTime * _menuSpeedMultiplier);
            // Alpha is the curve value clamped to 0..1, since Mathf.Lerp clamps its third
            // argument.
            _allCanvasGroup.alpha = Mathf.Lerp(0, 1, _fadeOutCurve.Evaluate(elapsedTime / maxTime));
            yield return null;

            // On completion the canvas object is deactivated rather than alpha being snapped, and
            // the state becomes FullyHidden.
            if (elapsedTime >= maxTime)
            {
                _currentFadeState = FadeState.FullyHidden;
                _interactionMenuCanvasGO.SetActive(false);
                _currentFadeCoroutine = null;
                break;
            }
        }
    }

    /// <summary>
    /// Updates the cell size of all the menu row components, and the spacing between rows of the vertical layout group component on the grid container.
    /// </summary>
    public void UpdateCellSizes()
    {

        // Only rows in _menuRows are resized; the vertical layout spacing uses the same value as
        // the in-row spacing.
        _gridContainerVerticalLG.spacing = _gridCellSpacing;

        foreach (InteractionMenuRow rowInstance in _menuRows)
        {
            rowInstance.SetDimensions(_gridCellSize, _gridCellSpacing);
        }
    }
    
    /// <summary>
    /// Updates the color of all the menu row components.
    /// </summary>
    public void UpdateMenuColors()
    {
        foreach (InteractionMenuRow rowInstance in _menuRows)
        {
            rowInstance.SetRowColors(_currentColorPalette);
        }
    }

    /// <summary>
    /// Replaces the palette and recolours every registered row at once; rows added later get it
    /// through AddMenuRowAtPosition.
    /// </summary>
    public void SetCurrentColorPalette(ColorPalette newPalette)
    {
        _currentColorPalette = newPalette;
        UpdateMenuColors();
    }

    private void SetInterfaceScaling(float scalingValue)
    {
        _interfaceScalingValue = scalingValue;

        // E.g. a base of 1920x1080 at scale 0.8 gives 1536x864; the value is saved to PlayerPrefs
        // on every set, including the initial load.
        _canvasScaler.referenceResolution = _baseInterfaceRefResolution * _interfaceScalingValue;
        PlayerPrefs.SetFloat(INTERFACE_SCALING_PREF_KEY, scalingValue);
    }
    
    #endregion
 
    public void OnSpectatingStateChanged(bool isSpectating)
    { 
        if (SpectatingStateChanged != null)
        {
            SpectatingStateChanged(isSpectating);
        }

        // Listeners are told first; the render mode set here holds until the next
        // EnterNewMenuMode, which sets it from the mode again.
        CoreUICanvas.renderMode = isSpectating ? RenderMode.ScreenSpaceOverlay : RenderMode.WorldSpace;
    }

    #region Desktop Core UI Updates

    public void RefreshDebugPanel()
    {
        _fpsVM.RefreshVisiblity();
    }

    public void PrepareCanvasSettings()
    {
	    // Configures the menu canvas for world space with the gaze manager's UI camera and stores
	    // it as CoreUICanvas for the mode changes.
	    Canvas currentCanvas = _interactionMenuCanvasGO.GetComponent<Canvas>();
	    currentCanvas.renderMode = RenderMode.WorldSpace;
	    currentCanvas.worldCamera = XR.General.BaseGazeManager.Instance.UICamera;
	    currentCanvas.planeDistance = 1;

	    CoreUICanvas = currentCanvas;
    }

    public void SetBlockUIInteractionState(bool blockInteraction)
    {
	    if (_graphicRaycaster != null)
	    {
		    // With interaction blocked the raycaster is disabled, so the canvas graphics stop
		    // receiving pointer hits; a missing raycaster makes this do nothing.
		    _graphicRaycaster.enabled = !blockInteraction;
	    }
    }

    /// <summary>
    /// Adds a ui element to the top center group 
    /// </summary>
    /// <param name="uiElementToAdd"></param>
    public void AddTopCenterUIElement(Transform uiElementToAdd)
    {
	    // Reparents without keeping world position.
	    uiElementToAdd.SetParent(_topCenterGroup, false);
    }
    
    #endregion
    
}
