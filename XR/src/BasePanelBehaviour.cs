using UnityEngine;
using UnityEngine.UI;

using Solrelia.Panels;

/// <summary>
/// Behaviour class that handles panel operations
/// </summary>
public class BasePanelBehaviour : MonoBehaviour
{
    /// <summary>
    /// Name shown for this panel in listings.
    /// </summary>
    [SerializeField]
    private string _displayName = string.Empty;

    /// <remarks>
    /// There's an assumption here that >= 50, is always at the bottom of the list
    /// </remarks>
    [SerializeField]
    private int _relativeListingPriority = 50;

    /// <summary>
    /// Optional; InitialisePanel and SetPanelPositionMode check it for null.
    /// </summary>
    [Header("Base Panel Behaviour Fields")]
    [SerializeField]
    protected PanelTitleBar _panelTitleBar;

    [SerializeField]
    private Sprite _displayIcon;

    [Header("Base Panel Fields Serialized for Debug")]
    [SerializeField]
    protected bool _isAvailable = true;
    /// <summary>
    /// Not serialized, so every panel starts as showing until a Set call changes it.
    /// </summary>
    protected bool _isShowing = true;
    [SerializeField]
    protected PanelPositioningMode _panelPositioningMode = PanelPositioningMode.TopRightAutoLayout;

    /// <summary>
    /// Never set in this class; it stays false unless a subclass assigns it.
    /// </summary>
    protected bool _canBeClosed;
    protected bool _isTempBlocked;

    /// <summary>
    /// Fetched once in InitialisePanel; null until that runs.
    /// </summary>
    protected RectTransform _fullPanelRectTransform;
    protected LayoutElement _layoutElement;

    protected bool _hasPanelInitialised;

    /// <summary>
    /// Display name of this panel
    /// </summary>
    public string DisplayName => _displayName;

    /// <summary>
    /// Display icon for this panel
    /// </summary>
    public Sprite DisplayIcon => _displayIcon;

    /// <summary>
    /// Relative priority of this panel, user for list sorting (e.g. in the panel toggle dashboard)
    /// </summary>
    public int Priority => _relativeListingPriority;

    /// <summary>
    /// Can this panel be closed (true) or only minimised (false)
    /// </summary>
    public bool CanBeClosed => _canBeClosed;

    /// <summary>
    /// Is this panel available for display
    /// </summary>
    public bool IsAvailable => _isAvailable;

    /// <summary>
    /// Is this panel not available for display just now, usually due to a focussed UI piece
    /// e.g. user has pressed the interaction menu button
    /// </summary>
    public bool IsTempBlocked => _isTempBlocked;

    /// <summary>
    /// Is this panel currently visible on screen
    /// </summary>
    public bool IsShowing => _isShowing;

    /// <summary>
    /// Current positioning mode of this panel
    /// </summary>
    public PanelPositioningMode PositioningMode => _panelPositioningMode;

    /// <summary>
    /// Perform steps common to initialising panel behaviours
    /// </summary>
    protected virtual void InitialisePanel()
    {
        // The guard makes initialisation run once, so the menu event is subscribed at most once
        // per panel.
        if (!_hasPanelInitialised)
        {
            _fullPanelRectTransform = GetComponent<RectTransform>();

            _layoutElement = GetComponent<LayoutElement>();

            // If this panel doesn't have a layout element already, add one. It's required for auto layouts
            if (_layoutElement == null)
            {
                // Added at runtime so SetPanelPositionMode can always toggle ignoreLayout.
                _layoutElement = gameObject.AddComponent<LayoutElement>();
            }

            // If this panel doesn't have a rect transform, its broken!
            if (_fullPanelRectTransform == null)
            {
                // Only logged; initialisation carries on without the rect transform.
                Debug.LogError($"For Panel Behaviour {name}, no rect transform was found");
            }

            // PanelsManager.Instance and InteractionMenuManager.Instance must already exist when
            // this runs.
            PanelsManager.Instance.LinkPanel(this);

            // The current menu state is applied immediately so a panel created while a dialog is
            // open starts blocked.
            OnInteractionMenuOverrideStateChanged(InteractionMenuManager.Instance.MenuOverrideState);

            // Monitor future changes to the menu override state (e.g. if a dialog appears for a user to confirm an action)
            InteractionMenuManager.Instance.MenuOverrideStateChanged += OnInteractionMenuOverrideStateChanged;

            if (_panelTitleBar != null)
            {
                _panelTitleBar.LinkPanelBehaviour(this);
            }

            // Set last, so an exception above leaves the panel able to retry initialisation.
            _hasPanelInitialised = true;
        }
    }

    /// <summary>
    /// Signals this panel should close
    /// </summary>
    public virtual void ClosePanel()
    {
        // Hidden before being made unavailable; the second call hides it again through
        // SetPanelIsAvailable.
        SetPanelIsShowing(false);
        SetPanelIsAvailable(false);
    }

    /// <summary>
    /// Signals this panel should minimise
    /// </summary>
    public virtual void MinimisePanel()
    {
        SetPanelIsShowing(false);
    }

    /// <summary>
    /// Signals this panel should show
    /// </summary>
    public virtual void ShowPanel()
    {
        SetPanelIsShowing(true);
    }

    /// <summary>
    /// Sets showing (visible) state of this panel
    /// </summary>
    public virtual void SetPanelIsShowing(bool enabled)
    {
        // Deactivating the GameObject stops this component's Update and coroutines while hidden.
        gameObject.SetActive(enabled);
        _isShowing = enabled;

        // Every show or hide also reorders the panel, even when it is being hidden.
        PanelsManager.Instance.BringPanelToFront(this);
        PanelsManager.Instance.UpdateInterface();
    }

    /// <summary>
    /// Sets available state of this panel
    /// </summary>
    public virtual void SetPanelIsAvailable(bool available)
    {
        // Becoming available again does not show the panel; ShowPanel must be called separately.
        _isAvailable = available;

        // If this panel is now disabled, its also hidden
        if (!_isAvailable)
        {
            SetPanelIsShowing(false);
        }

        PanelsManager.Instance.UpdateInterface();
    }

    /// <summary>
    /// Sets temporary block state of this panel
    /// </summary>
    public virtual void SetPanelTemporaryBlockStatus(bool blocked)
    {
        // Unblocking does not reshow the panel; it stays hidden until shown again.
        _isTempBlocked = blocked;

        // If this panel is now blocked temporarily, its also hidden
        if (_isTempBlocked)
        {
            SetPanelIsShowing(false);
        }

        PanelsManager.Instance.UpdateInterface();
    }

    #region Panel Event Handlers

    /// <summary>
    /// Called when begin dragging this panel around
    /// </summary>
    public virtual void PanelDragStarted()
    {
        // Bring this window to the front when starting to drag it            
        PanelsManager.Instance.BringPanelToFront(this);

        // Start positioning freely over panels
        SetPanelIsFreePositioned();
    }

    /// <summary>
    /// Called when finish dragging this panel around
    /// </summary>
    public virtual void PanelDragEnded()
    {
        // Start positioning freely over panels
        SetPanelIsFreePositioned();
    }
    #endregion

    #region Positioning Mode Helpers

    /// <summary>
    /// Sets the positioning mode of this panel
    /// </summary>
    public virtual void SetPanelIsFreePositioned()
    {
        // Both drag start and drag end switch to free positioning, so a dragged panel leaves the
        // auto layout for good.
        SetPanelPositionMode(PanelPositioningMode.FreePositioned);
    }

    /// <summary>
    /// Sets the positioning mode of this panel
    /// </summary>
    public virtual void SetPanelIsAutoArranged()
    {
        SetPanelPositionMode(PanelPositioningMode.TopRightAutoLayout);
    }

    /// <summary>
    /// Sets the positioning mode of this panel
    /// </summary>
    /// <param name="positioningMode">The new positioning</param>
    protected virtual void SetPanelPositionMode(PanelPositioningMode positioningMode)
    {
        // Only FreePositioned ignores the layout; any other mode puts the panel back under the
        // auto layout.
        _panelPositioningMode = positioningMode;

        // If this panel should be freely scaled, make sure it ignores layouts            
        _layoutElement.ignoreLayout = positioningMode == PanelPositioningMode.FreePositioned;

        // If this panel cannot be auto positioned, it will have been dragged somewhere, so bring it to the front
        if (positioningMode != PanelPositioningMode.TopRightAutoLayout)
        {
            // Last sibling draws on top among the panel's siblings in the canvas.
            transform.SetAsLastSibling();
        }

        // Update appearance
        if (_panelTitleBar != null)
        {
            _panelTitleBar.UpdateAppearance();
        }
        // Called on every mode change so the manager can rearrange the remaining auto-laid-out
        // panels.
        PanelsManager.Instance.UpdateInterface();
    }
    #endregion

    /// <summary>
    /// Destroys this panel
    /// </summary>
    public virtual void DestroyPanel()
    {
        // The singletons may already be destroyed during scene teardown, hence the null checks.
        if (InteractionMenuManager.Instance != null)
        {
            InteractionMenuManager.Instance.MenuOverrideStateChanged -= OnInteractionMenuOverrideStateChanged;
        }

        if (PanelsManager.Instance != null)
        {
            PanelsManager.Instance.UnlinkPanel(this);
        }

        // Unity's overloaded null check makes this false once the object is already destroyed,
        // which avoids calling Destroy again when OnDestroy triggers this method.
        if (this != null && gameObject != null)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Awake, called when this game object is created; panels that set themselves up on creation override it
    /// </summary>
    protected virtual void Awake()
    {
    }

    /// <summary>
    /// OnDestroy, called when this game object is destroyed
    /// </summary>
    protected virtual void OnDestroy()
    {
        // Unsubscribing here keeps the menu event from calling into a destroyed panel.
        DestroyPanel();
    }

    /// <summary>
    /// Called when the state of the interaction menu background has changed
    /// </summary>
    /// <param name="newMenuOverrideState">The new state of the interaction menu background</param>
    protected virtual void OnInteractionMenuOverrideStateChanged(InteractionMenuOverrideState newMenuOverrideState)
    {
        switch (newMenuOverrideState)
        {
            // Any state not listed in this switch leaves the block status unchanged.
            case InteractionMenuOverrideState.None:
                {
                    SetPanelTemporaryBlockStatus(false);
                    break;
                }
            case InteractionMenuOverrideState.InteractionMenuBackgroundVisible:
            // Both the menu background and a confirmation dialog hide the panel until the state
            // returns to None.
            case InteractionMenuOverrideState.BlockingConfirmationDialog:
                {
                    SetPanelTemporaryBlockStatus(true);
                    break;
                }
        }
    }
}
