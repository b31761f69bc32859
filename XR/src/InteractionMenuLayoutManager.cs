using System;
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using UnityEngine;
using XR.CADLoad;
using XR.ModelSelect;
using XR.General;
using XR.MetaData;
using XR.Utility;
using Tallafen.ProductionLayout;
using Comments;
using CT_Swap;
using DalriRa;

/// <summary>
/// Manager to bind the <see cref="InteractionMenuManager"/> to the Layout view.
/// </summary>
public class InteractionMenuLayoutManager : MonoBehaviour
{
    #region Inspector

    #region Interaction Menu Rows

    [Header("Interaction Menu Rows")]
    [SerializeField]
    private MenuRowLayoutManipulate _manipulateMenuRow = default;
    [SerializeField]
    private MenuRowLayoutAlignment _alignmentMenuRow = default;
    [SerializeField]
    private MenuRowLayoutAdd _addMenuRow = default;

    #endregion

    #region Miscellaneous Row

    [Header("Miscellaneous Selectables")]
    [SerializeField]
    private GameObject _miscRow = default;
    [SerializeField]
    private Transform _miscRowSelectablesParent = default;

    #endregion

    #region Management

    [SerializeField]
    private MenuRowLayoutManage _manageMenuRow = default;
    [SerializeField]
    private InteractionMenuButton _leaveLayoutButton = default;

    #endregion

    #region Active Action Group

    [Header("Active Action Group")]
    [SerializeField]
    private string _activeActionKey = string.Empty;
    [SerializeField]
    private List<InteractionMenuToggle> _activeActionToggles = default;

    #endregion

    #region Layouts

    [Header("Layouts")]
    [SerializeField]
    private SelectModelViewModel _componentSelectVM = default;
    [SerializeField]
    private ProgressPanelViewModel _progressPanelVM = default;
    [SerializeField]
    private ErrorPanelViewModel _errorPanelVM = default;
    [SerializeField]
    private MessagePanelViewModel _messagePanelVM = default;
    [SerializeField]
    private QuestionDialogViewModel _questionDialogVM = default;
    [SerializeField]
    private LayoutSaveQuestionPanel _layoutSaveQuestionPanel = default;
    [SerializeField]
    private LayoutSaveCustomNamePanel _saveCustomNamePanel = default;

    #endregion

    #region Caldedor Progress Panel

    [Header("Caldedor Progress Panel")]
    [SerializeField]
    private ProgressPanelViewModel _caldedorProgressPanelVM = default;

    #endregion

    #endregion

    #region Private Fields

    private ApplicationManager _applicationManager = default;
    private InteractionMenuManager _interactionMenuManager = default;
    private CommentsViewModel _commentsVM = default;
    private bool _isMultiUser = false;
    private InteractionMenuSelectable[] _miscSelectables = default;
    private IProgressIndicator _previousProgressPanelVM = default;
    private bool _hasInitialised = default;

    #endregion

    #region Accessors

    /// <summary>
    /// Instance accessor.
    /// </summary>
    public static InteractionMenuLayoutManager Instance { get; private set; }

    /// <summary>
    /// Accessor for layout component.  Should be used when setting up properties,
    /// not for dispatching selection events.
    /// </summary>
    public SelectModelViewModel ComponentVM { get { return _componentSelectVM; } }

    /// <summary>
    /// Accessor for layout progress.  Should be used when setting up properties,
    /// not for dispatching progress events.
    /// </summary>
    public ProgressPanelViewModel ProgressVM { get { return _progressPanelVM; } }

    /// <summary>
    /// Accessor to Caldedor Progress.  Should be used when setting up properties and for dispatching progress events.
    /// </summary>
    public ProgressPanelViewModel CaldedorProgressVM { get { return _caldedorProgressPanelVM; } }

    /// <summary>
    /// Accessor for error message popup.  Should be used when setting up properties,
    /// not for dispatching error display events.
    /// </summary>
    public ErrorPanelViewModel ErrorVM { get { return _errorPanelVM; } }

    /// <summary>
    /// Accessor for displaying a message popup.  Should be used when setting up properties,
    /// not for dispatching message display events.
    /// </summary>
    public MessagePanelViewModel MessageVM { get { return _messagePanelVM; } }

    /// <summary>
    /// Accessor for question dialog.  Should be used when setting up properties,
    /// not for dispatching dialog display events.
    /// </summary>
    public QuestionDialogViewModel QuestionDlg { get { return _questionDialogVM; } }

    /// <summary>
    /// Accessor for the Layout file save question panel
    /// </summary>
    public LayoutSaveQuestionPanel LayoutSaveQuestionPanel { get { return _layoutSaveQuestionPanel; } }

    /// <summary>
    /// Accessor for the Layout file save custom name panel
    /// </summary>
    public LayoutSaveCustomNamePanel LayoutSaveCustomNamePanel { get { return _saveCustomNamePanel; } }

    /// <summary>
    /// Exposes the layout mode action toggle group key
    /// </summary>
    public string LayoutActiveActionToggleGroupKey => _activeActionKey;

    #endregion

    #region Initialisation & Destruction

    /// <summary>
    /// Called on component instantiate.
    /// </summary>
    private void Awake()
    {
        Initialise();
    }

    /// <summary>
    /// Performs the initialisation setup of the manager.
    /// </summary>
    public void Initialise()
    {
        // Initialise can run both from Awake and from an external caller, so this guard keeps the
        // event subscription, the row insertion and the overlay panel linking from happening
        // twice.
        if (_hasInitialised) { return; }

        Instance = this;
        _interactionMenuManager = InteractionMenuManager.Instance;
        _interactionMenuManager.MenuModeChanged += OnMenuModeChanged;
        _applicationManager = ApplicationManager.Instance;
        // The indicator in use before this manager replaces it is kept so that OnDestroy can
        // restore it when the layout view goes away.
        _previousProgressPanelVM = _applicationManager.ProgressIndicator;

        _interactionMenuManager.LinkNewOverlayPanel(_layoutSaveQuestionPanel.transform);
        _interactionMenuManager.LinkNewOverlayPanel(_saveCustomNamePanel.transform);

        _manipulateMenuRow.Initialise();
        _alignmentMenuRow.Initialise();
        _addMenuRow.Initialise();
        _manageMenuRow.Initialise();

        // The selectables are collected before the misc row is destroyed further down; the array
        // is all that remains for relocating, toggling and removing them later.
        _miscSelectables = _miscRowSelectablesParent.GetComponentsInChildren<InteractionMenuSelectable>();
        // Each selectable is moved into the shared miscellaneous row, so destroying its old parent
        // below does not destroy the selectables.
        RelocateAllMiscSelectables();

        _interactionMenuManager.AddMenuRowRelativeToTop(_manipulateMenuRow, 0);
        // The index passed for each row sets its place counted from the top: manipulate first,
        // then measure at 1, alignment at 2 and add at 3.
        _interactionMenuManager.AddMenuRowRelativeToTop(MenuRowMeasure.Instance, 1);
        _interactionMenuManager.AddMenuRowRelativeToTop(_alignmentMenuRow, 2);
        _interactionMenuManager.AddMenuRowRelativeToTop(_addMenuRow, 3);
        _interactionMenuManager.AddMenuRowRelativeToBottom(_manageMenuRow, 1);

        // This is safe only after RelocateAllMiscSelectables has moved every selectable out of
        // this row; otherwise they would be destroyed with it.
        Destroy(_miscRow);

        _commentsVM = _applicationManager.CommentsVM;
        // Any mode other than SingleUser counts as multi-user, which LeaveSession and comment
        // recording rely on.
        _isMultiUser = _applicationManager.OperationMode != OperationMode.SingleUser;

        _applicationManager.SetProgressIndicator(_progressPanelVM);

        foreach (InteractionMenuToggle activeActionToggle in _activeActionToggles)
        {
            // Each toggle gets the group key before the group is registered below, so the toggles
            // and the menu manager agree on the group.
            activeActionToggle.SetInteractionToggleGroupKey(_activeActionKey);
        }

        _addMenuRow.SetAddPanelAsSibling();

        _interactionMenuManager.AddToInteractionToggleGroup(_activeActionKey, _activeActionToggles);
        // The current mode is set again so that OnMenuModeChanged runs now, with the misc
        // selectables and progress indicator matching the mode at startup.
        _interactionMenuManager.SetInteractionMenuMode(_interactionMenuManager.InteractionMenuMode);

        // The measure, miscellaneous, material swap, metadata and comments panels join the same
        // action group, so activating one layout action turns off the others.
        MenuRowMeasure.Instance.EstablishActionGroupLinking(_activeActionKey);
        MenuRowMiscellaneous.Instance.EstablishActionGroupLinking(_activeActionKey);
        SwapMaterialsViewModel.Instance.EstablishActionGroupLinking(_activeActionKey);
        MetaDataPanelViewModel.Instance.EstablishActionGroupLinking(_activeActionKey);
        // Only the comments panel is null-checked; the other singletons above must already exist
        // or Initialise throws.
        if (CommentsPanel.Instance != null) { CommentsPanel.Instance.EstablishActionGroupLinking(_activeActionKey); }

        _hasInitialised = true;
    }

    /// <summary>
    /// Performs the termination cleanup of the manager.
    /// </summary>
    private void OnDestroy()
    {
        // Unsubscribing first keeps a mode change during teardown from touching selectables and
        // rows that are about to be removed.
        _interactionMenuManager.MenuModeChanged -= OnMenuModeChanged;

        _manipulateMenuRow.RemoveRow(true);
        _alignmentMenuRow.RemoveRow(true);
        _addMenuRow.RemoveRow(true);
        _manageMenuRow.RemoveRow(true);
        // The measure row belongs to another owner, so it is returned to its default position
        // rather than removed.
        MenuRowMeasure.Instance.RestoreDefaultPosition();
        RemoveAllMiscSelectables();
        _interactionMenuManager.RemoveInteractionToggleGroup(_activeActionKey);
        Destroy(_layoutSaveQuestionPanel.gameObject);
        Destroy(_saveCustomNamePanel.gameObject);

        // The progress indicator is restored only by the current instance, so an older duplicate
        // being destroyed does not undo the live manager's setting.
        if (Instance == this)
        {
            Instance = null;
            _applicationManager.SetProgressIndicator(_previousProgressPanelVM);
        }
    }

    /// <summary>
    /// Each selectable is initialised and given the current palette before it is added, so it
    /// matches the rest of the menu when it first shows.
    /// </summary>
    private void RelocateAllMiscSelectables()
    {
        foreach (InteractionMenuSelectable miscSelectable in _miscSelectables)
        {
            miscSelectable.Initialise();
            miscSelectable.SetColors(InteractionMenuManager.Instance.CurrentColorPalette);

            MenuRowMiscellaneous.Instance.AddSelectableRelativeToRight(miscSelectable, 0);
        }
    }

    private void RemoveAllMiscSelectables()
    {
        foreach (InteractionMenuSelectable miscSelectable in _miscSelectables)
        {
            miscSelectable.RemoveSelectable();
        }
    }

    private void SetAllMiscSelectablesActiveState(bool isActive)
    {
        foreach (InteractionMenuSelectable miscSelectable in _miscSelectables)
        {
            miscSelectable.SetSelectableActiveState(isActive);
        }
    }

    #endregion

    #region Member Functions

    /// <summary>
    /// Sets the value of the incremental moving toggle.
    /// </summary>
    /// <param name="isOn">Whether the toggle should be on.</param>
    public void SetIncrementToggle(bool isOn)
    {
        MenuRowLayoutManipulate.Instance.SetIncrementalMoveToggleState(isOn);
    }

    /// <summary>
    /// Sets the value of the grab mode toggle.
    /// </summary>
    /// <param name="isOn">Whether the toggle should be on.</param>
    public void SetGrabModeToggle(bool isOn)
    {
        MenuRowLayoutManipulate.Instance.SetGrabModeToggleState(isOn);
    }

    /// <summary>
    /// Sets the value of the measure units toggle.
    /// </summary>
    /// <param name="isOn">Whether the toggle should be on.</param>
    public void SetMeasureUnitsToggle(bool isOn)
    {
        MenuRowMeasure.Instance.SetMeasureUnitsToggleState(isOn);
    }

    /// <summary>
    /// Sets the component manipulation mode active toggle to on.
    /// </summary>
    public void SetComponentManipulationModeToggleActive()
    {
        _manipulateMenuRow.SetComponentManipulationModeToggleActive();
    }

    /// <summary>
    /// Sets the root node manipulation mode active toggle to on.
    /// </summary>
    public void SetRootManipulationModeToggleActive()
    {
        _manipulateMenuRow.SetRootManipulationModeToggleActive();
    }

    /// <summary>
    /// Leaves the current aggregation of models and returns to the model selection view.
    /// </summary>
    public void OnLeaveSessionButtonPressed()
    {
        //Do not allow leaving Layout session when Caldedor Projects are being refreshed
        if (CaldedorManager.Instance != null && CaldedorManager.Instance.RefreshingProjects)
        {
            _errorPanelVM.ShowError("Leave Layout", "Unable to leave Layout whilst Caldedor SDK updates Projects listing", true);
            return;
        }

        // When a choose-model check applies, LeaveSession is passed as the continuation instead of
        // being called directly.
        if (ApplicationManager.Instance.HasChooseModelCheck)
        {
            ApplicationManager.Instance.ChooseModelCheck(LeaveSession);
        }
        else
        {
            LeaveSession();
        }
    }

    private void LeaveSession()
    {
        // The base CAD file is cleared in single-user mode or for a non-presenter; a presenter in
        // a multi-user session keeps it.
        if (!_isMultiUser || !MultiUserManager.Instance.IsPresenter)
        {
            ApplicationManager.Instance.SetCurrentBaseCADFile(null);
        }

        ApplicationManager.Instance.ShowModelSelection();
    }

    internal void OnSelectMeshNode(MeshNodeViewModel mesh)
    {
        // Mesh selection reaches comments only in a multi-user session while comments are in
        // record mode; otherwise it is ignored.
        if (_isMultiUser == true && _commentsVM != null && _commentsVM.IsRecordMode == true)
        {
            _commentsVM.SelectComponent(mesh);
        }
    }

    private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
    {
        // Every selectable is hidden first, so any mode other than the two layout modes below
        // leaves them hidden.
        SetAllMiscSelectablesActiveState(false);

        if (newMenuMode == InteractionMenuMode.SingleUserLayouts || newMenuMode == InteractionMenuMode.MultiUserHostLayouts)
        {
            SetAllMiscSelectablesActiveState(true);
            // The progress indicator is claimed again on entering a layout mode, because another
            // view may have replaced it in the meantime.
            _applicationManager.SetProgressIndicator(_progressPanelVM);
            _componentSelectVM.SetListingManagerState();
        }

        // The leave button text changes only toward authoring wording; nothing here changes it
        // back when authoring ends.
        if (ProductionLayoutManager.Instance != null && ProductionLayoutManager.Instance.IsAuthoring)
        {
            _leaveLayoutButton.SetTextElements("Authoring - Leave Authoring", "Exit Current Authoring Session", "Leave Authoring");
        }
    }

    #endregion
}
