using System;
using TMPro;
using Solrelia.GraphicsSettings;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using XR.Utility;

/// <summary>
/// Manager to bind the <see cref="OverlayMenu"/> interface.
/// </summary>
public class OverlayMenuManager : MonoBehaviour
{
    #region Inspector

    [SerializeField]
    private SceneSelectionPanel _sceneSelectionPanel = default;
    [SerializeField]
    private DissonanceMicrophonePickerPanel _microphonePickerPanel = default;
    [SerializeField]
    private UserInterfaceScalingPanel _userInterfaceScalingPanel = default;
    [SerializeField]
    private ControlsListingPanel _controlsListingPanel = default;

    [Header("Overlay Content UI")]
    [SerializeField]
    private GameObject _overlayContent = default;

    [Header("Graphics Settings UI")]
    [SerializeField]
    private GraphicsSettingsPanel _graphicsSettings = default;

    #endregion

    /// <summary>
    /// Raised with true when the menu opens and with false when it closes.
    /// </summary>
    public Action<bool> OverlayMenuActiveStateChanged = default;

    #region Private Fields

    private PlayerManager _playerManager = default;
    private GestureManagerDesktop _gestureManager = default;
    private bool _hasInitialised = default;
    private bool _menuActive = default;
    /// <summary>
    /// The mouse lock state from before the menu opened, restored on hide.
    /// </summary>
    private bool _mouseWasLocked = default;
    private bool _graphicsSettingsPanelActive = default;

    #endregion

    #region Accessors

    /// <summary>
    /// Instance accessor.
    /// </summary>
    public static OverlayMenuManager Instance { get; private set; }

    /// <summary>
    /// Accessor for MenuActive property
    /// </summary>
    public bool MenuActive
    {
        get { return _menuActive; }
    }

    #endregion

    #region Initialisation and Destruction

    /// <summary>
    /// Called on component instantiation.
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
        if (!_hasInitialised)
        {
            Instance = this;
            _playerManager = PlayerManager.Instance;

            // The gesture manager gets a reference to this overlay manager and raises the event
            // that toggles the menu.
            _gestureManager = BaseGestureManager.Instance;
            _gestureManager.LinkOverlayMenuManager(this);
            _gestureManager.OverlayMenuButtonPressed += OnOverlayMenuButtonPressed;

            // The player manager may not exist yet at Awake, so it is updated when the application
            // reports it ready.
            ApplicationManager.Instance.OnPlayerManagerReady += OnPlayerManagerReadyStatusChanged;

            _sceneSelectionPanel.Initialise();
            _microphonePickerPanel.Initialise();
            _userInterfaceScalingPanel.Initialise();
            _controlsListingPanel.Initialise();
            _graphicsSettings.OnGraphicsSettingsPanelClosed = OnGraphicsSettingsClosed;

            _hasInitialised = true;
        }
    }

    /// <summary>
    /// Performs the termination cleanup of the manager.
    /// </summary>
    public void OnDestroy()
    {
        if (BaseGestureManager.Instance != null)
        {
            BaseGestureManager.Instance.OverlayMenuButtonPressed -= OnOverlayMenuButtonPressed;
        }

        if (ApplicationManager.Instance != null)
        {
            ApplicationManager.Instance.OnPlayerManagerReady -= OnPlayerManagerReadyStatusChanged;
        }
    }

    #endregion

    #region Member Functions

    /// <summary>
    /// Performs logic when Player Manager changes Ready status
    /// </summary>
    /// <param name="playerManager">
    /// The player manager that has become ready.
    /// </param>
    private void OnPlayerManagerReadyStatusChanged(PlayerManager playerManager)
    {
        _playerManager = playerManager;
    }

    private void OnOverlayMenuButtonPressed()
    {
        // Show and Hide both read and write the player's mouse lock, so the toggle does nothing
        // until a player manager exists.
        if (_playerManager == null)
        {
            return;
        }

        if (_menuActive)
        {
            // With unsaved graphics changes, closing waits for the user to resolve them; the menu
            // hides only when that callback runs.
            if (_graphicsSettingsPanelActive && _graphicsSettings.PendingChanges)
            {
                _graphicsSettings.RequirePendingChangesAction(() =>
                {
                    Hide(true);
                });

                // The graphics panel is brought forward so the pending changes prompt can be seen.
                ShowGraphicsSettingsPanel();
            }
            else
            {
                Hide(true);
            }
        }
        else
        {
            Show();
        }
    }

    private void Show()
    {
        _menuActive = true;
        if (gameObject.activeInHierarchy == false)
        {
            gameObject.EnsureActive();
        }

        // The lock state is saved before unlocking so Hide can bring it back.
        _mouseWasLocked = _playerManager.MouseLocked;
        _playerManager.MouseLocked = false;

        OverlayMenuActiveStateChanged?.Invoke(true);
    }

    private void Hide(bool setMouseLockAsync = false)
    {
        _menuActive = false;
        gameObject.DeactivateParentHierarchy();
        _graphicsSettings.CloseUI();

        if (setMouseLockAsync)
        {
            // When hiding is triggered by the menu button press, relocking waits a frame, so the
            // press is not handled again after the lock is restored.
            _playerManager.SetMouseLockAfterFrameDelay(_mouseWasLocked, 1);
        }
        else
        {
            _playerManager.MouseLocked = _mouseWasLocked;
        }

        OverlayMenuActiveStateChanged?.Invoke(false);
    }

    /// <summary>
    /// Responds to user request to close the overlay menu.
    /// </summary>
    public void OnCloseMenuButtonPressed()
    {
        Hide(false);
    }

    /// <summary>
    /// Responds to user request to display the controls listing.
    /// </summary>
    public void OnDisplayControlsListingButtonPressed()
    {
        _controlsListingPanel.SetEnabled(true);
    }

    /// <summary>
    /// Responds to user request to close the controls listing.
    /// </summary>
    public void OnCloseDisplayControlsListingButtonPressed()
    {
        _controlsListingPanel.SetEnabled(false);
    }

    /// <summary>
    /// Responds to user request to show the graphics settings.
    /// </summary>
    public void OnGraphicsSettingsButtonPressed()
    {
        ShowGraphicsSettingsPanel();
    }

    private void ShowGraphicsSettingsPanel()
    {
        // A repeated request does not re-activate the panel or hide the overlay content a second
        // time.
        if (_graphicsSettingsPanelActive) { return; }

        _graphicsSettings.gameObject.SetActive(true);
        _graphicsSettingsPanelActive = true;
        _overlayContent.SetActive(false);
    }

    private void OnGraphicsSettingsClosed()
    {
        // The flag is cleared and the overlay content is shown again.
        _graphicsSettingsPanelActive = false;
        _overlayContent.SetActive(true);
    }

    #endregion
}
