/*
 * Drives the scene picker UI: a world-scene page, a colour-and-skybox page and a colour edit
 * panel, with only one shown at a time according to the selection mode. Each display method takes
 * a list from its caller, reuses pooled button instances, creates more when it needs them, hides
 * the extras, binds each button to its definition and the view model, and then lets
 * UpdateInterface decide whether the tabs show. Initialise runs lazily from the display methods;
 * it sets the singleton and subscribes to the colours manager so the colour buttons rebuild when
 * the available set changes. The Update*Buttons methods only refresh the selection outlines on
 * existing buttons.
 */
using System.Collections.Generic;
using System.Linq;
using XR.External;
using UnityEngine;
using UnityEngine.UI;

public class SceneSelectionPanel : MonoBehaviour
{
    /// <summary>
    /// Set in Initialise rather than Awake, so it stays null until Initialise or a display method
    /// has run; colour buttons reach the panel through it.
    /// </summary>
    public static SceneSelectionPanel Instance { get; private set; }

    [SerializeField] private GameObject _pageTabsContainer;

    [SerializeField] private GameObject _selectionPagesPanel;
    [SerializeField] private SceneColourEditPanel _colourEditPanel;

    // World Scenes
    [Header("World Scene Selection")]
    [SerializeField] private GameObject _worldSceneSelectionPage;
    [SerializeField] private WorldSceneSelectionButton _worldSceneButtonPrefab;
    [SerializeField] private Transform _worldSceneButtonGridParent;

    // Colours and Skyboxes
    [Header("Colour / Skybox Selection")]
    [SerializeField] private GameObject _sceneColorAndSkyboxSelectionPage;
    [SerializeField] private SceneColourSelectionButton _sceneColourButtonPrefab;
    [SerializeField] private Button _addSceneColourButton;
    [SerializeField] private Transform _sceneColourButtonParent;

    [SerializeField] private SceneSkyboxSelectionButton _sceneSkyboxButtonPrefab;
    [SerializeField] private Transform _sceneSkyboxButtonParent;

    /// <summary>
    /// Button pools, one per page. Entries are reused by index across display calls and are only
    /// ever hidden here, never destroyed.
    /// </summary>
    private List<WorldSceneSelectionButton> _instantiatedWorldSceneSelectionButtons;
    private List<SceneColourSelectionButton> _instantiatedColourSelectionButtons;
    private List<SceneSkyboxSelectionButton> _instantiatedSkyboxSelectionButtons;

    private bool _hasInitialised;
    private WorldSceneViewModel _currentWorldSceneVM;

    /// <summary>
    /// These hold the last lists passed to the display methods, and UpdateInterface reads their
    /// counts. The world scene list starts empty, so its count is 0 before any world scenes are
    /// shown.
    /// </summary>
    private List<WorldSceneDefinition> _currentWorldScenes = new List<WorldSceneDefinition>();
    private List<SceneColoursDefinition> _currentSceneColours = new List<SceneColoursDefinition>();
    private List<SceneSkyboxDefinition> _currentSceneSkyboxes = new List<SceneSkyboxDefinition>();

    private SceneColoursManager _sceneColoursManager;

    /// <summary>
    /// WorldScenes and ColourAndSkybox show the pages panel with one page active; ColourEdit hides
    /// the pages panel and shows only the edit panel.
    /// </summary>
    private enum SceneSelectionMode
    {
        WorldScenes,
        ColourAndSkybox,
        ColourEdit,
    }

    private SceneSelectionMode _currentSelectionMode;

    public void Initialise()
    {
        if (!_hasInitialised)
        {
            Instance = this;

            // SceneColoursManager.Instance is set in that manager's Awake, so this must run after
            // it; OnDestroy removes the handler again.
            _sceneColoursManager = SceneColoursManager.Instance;
            _sceneColoursManager.AvailableSceneColoursChanged += OnAvailableSceneColoursChanged;

            // Starts on the world-scene page; UpdateInterface may switch to the colour page later.
            SetSceneSelectionMode(SceneSelectionMode.WorldScenes);

            _hasInitialised = true;
        }
    }

    private void OnDestroy()
    {
        if (_sceneColoursManager != null)
        {
            _sceneColoursManager.AvailableSceneColoursChanged -= OnAvailableSceneColoursChanged;
        }
    }

    private void SetSceneSelectionMode(SceneSelectionMode type)
    {
        _currentSelectionMode = type;

        _worldSceneSelectionPage.SetActive(_currentSelectionMode == SceneSelectionMode.WorldScenes);
        _sceneColorAndSkyboxSelectionPage.SetActive(_currentSelectionMode == SceneSelectionMode.ColourAndSkybox);

        _colourEditPanel.gameObject.SetActive(_currentSelectionMode == SceneSelectionMode.ColourEdit);

        _selectionPagesPanel.SetActive(_currentSelectionMode is SceneSelectionMode.WorldScenes or SceneSelectionMode.ColourAndSkybox);
    }

    public void OnAvailableSceneColoursChanged()
    {
        // Nothing is drawn until a display call has supplied a view model. The manager's full list
        // replaces whatever list was shown, and the outlines are re-applied because rebinding
        // buttons does not set them.
        if (_currentWorldSceneVM != null)
        {
            DisplaySceneColours(_sceneColoursManager.Colours, _currentWorldSceneVM);
            if (_currentWorldSceneVM.CurrentSceneColours != null)
            {
                UpdateSceneColourButtons(_currentWorldSceneVM.CurrentSceneColours);
            }
        }
    }

    public void OnWorldScenesPageToggleValueChanged(bool isOn)
    {
        // The false event is ignored, so only a toggle turning on changes the mode.
        if (isOn)
        {
            SetSceneSelectionMode(SceneSelectionMode.WorldScenes);
        }
    }

    public void OnColorAndSkyboxPageToggleValueChanged(bool isOn)
    {
        if (isOn)
        {
            SetSceneSelectionMode(SceneSelectionMode.ColourAndSkybox);
        }
    }

    public void OnAddSceneColourButtonPressed()
    {
        // The mode is switched first so the edit panel object is active before it is asked to set
        // up a new definition.
        SetSceneSelectionMode(SceneSelectionMode.ColourEdit);
        _colourEditPanel.CreateNewColoursDefinition();
    }

    public void EditColourDefinition(SceneColoursDefinition colours)
    {
        SetSceneSelectionMode(SceneSelectionMode.ColourEdit);
        _colourEditPanel.EditPreExistingColoursDefinition(colours);
    }

    public void OnColourEditPanelEditsComplete()
    {
        // Always returns to the colour page, whichever page showed before editing.
        SetSceneSelectionMode(SceneSelectionMode.ColourAndSkybox);
    }

    public void DisplayWorldScenes(List<WorldSceneDefinition> worldScenes, WorldSceneViewModel worldSceneVM)
    {
        Initialise();

        _currentWorldSceneVM = worldSceneVM;
        _currentWorldScenes = worldScenes;

        if(_instantiatedWorldSceneSelectionButtons == null)
        {
            _instantiatedWorldSceneSelectionButtons = new List<WorldSceneSelectionButton>();
        }

        // buttonIndex walks the pool. With 5 pooled buttons and 3 scenes, buttons 0 to 2 are
        // rebound and shown, and the loop below hides 3 and 4; with 7 scenes, 2 new buttons are
        // instantiated.
        int buttonIndex = 0;

        foreach (WorldSceneDefinition worldScene in worldScenes)
        {
            // The index is at most Count here, so each pass adds at most one button and the
            // indexing below stays in range.
            if(buttonIndex >= _instantiatedWorldSceneSelectionButtons.Count)
            {
                WorldSceneSelectionButton newButton = Instantiate(_worldSceneButtonPrefab, _worldSceneButtonGridParent);
                _instantiatedWorldSceneSelectionButtons.Add(newButton);
            }

            _instantiatedWorldSceneSelectionButtons[buttonIndex].SetLinkedWorldScene(worldScene, worldSceneVM);
            _instantiatedWorldSceneSelectionButtons[buttonIndex].gameObject.SetActive(true);

            buttonIndex++;
        }

        for (int i = buttonIndex; i < _instantiatedWorldSceneSelectionButtons.Count; ++i)
        {
            _instantiatedWorldSceneSelectionButtons[i].gameObject.SetActive(false);
        }

        UpdateInterface();
    }

    /// <summary>
    /// Shows colours and skyboxes without touching world scenes; passing nulls clears both pages.
    /// </summary>
    public void DisplayCollaborationColoursAndSkyboxes(
        List<SceneColoursDefinition> colours,
        List<SceneSkyboxDefinition> skyboxes,
        WorldSceneViewModel worldSceneVM
    )
    {
        DisplaySceneColours(colours, worldSceneVM);
        DisplaySceneSkyboxes(skyboxes, worldSceneVM);

    }

    public void DisplaySceneColours(List<SceneColoursDefinition> colours, WorldSceneViewModel worldSceneVM)
    {
        Initialise();

        _currentWorldSceneVM = worldSceneVM;

        _currentSceneColours = colours;

        if (_instantiatedColourSelectionButtons == null)
        {
            _instantiatedColourSelectionButtons = new List<SceneColourSelectionButton>();
        }

        int buttonIndex = 0;

        // A null list binds nothing, so the loop below hides every pooled colour button.
        if (colours != null)
        {
            foreach (SceneColoursDefinition colorScene in colours)
            {
                if (buttonIndex >= _instantiatedColourSelectionButtons.Count)
                {
                    SceneColourSelectionButton newButton = Instantiate(_sceneColourButtonPrefab, _sceneColourButtonParent);
                    _instantiatedColourSelectionButtons.Add(newButton);
                }

                _instantiatedColourSelectionButtons[buttonIndex].SetLinkedColours(colorScene, worldSceneVM);
                _instantiatedColourSelectionButtons[buttonIndex].gameObject.SetActive(true);

                buttonIndex++;
            }

            _addSceneColourButton.transform.SetAsLastSibling(); // Always want this to be last
        }

        for (int i = buttonIndex; i < _instantiatedColourSelectionButtons.Count; ++i)
        {
            _instantiatedColourSelectionButtons[i].gameObject.SetActive(false);
        }

        UpdateInterface();
    }

    public void DisplaySceneSkyboxes(List<SceneSkyboxDefinition> skyboxes, WorldSceneViewModel worldSceneVM)
    {
        Initialise();

        _currentWorldSceneVM = worldSceneVM;
        _currentSceneSkyboxes = skyboxes;

        if (_instantiatedSkyboxSelectionButtons == null)
        {
            _instantiatedSkyboxSelectionButtons = new List<SceneSkyboxSelectionButton>();
        }

        int buttonIndex = 0;

        if (skyboxes != null)
        {
            foreach (SceneSkyboxDefinition skybox in skyboxes)
            {
                if (buttonIndex >= _instantiatedSkyboxSelectionButtons.Count)
                {
                    SceneSkyboxSelectionButton newButton = Instantiate(_sceneSkyboxButtonPrefab, _sceneSkyboxButtonParent);
                    _instantiatedSkyboxSelectionButtons.Add(newButton);
                }

                _instantiatedSkyboxSelectionButtons[buttonIndex].SetLinkedSkybox(skybox, worldSceneVM);
                _instantiatedSkyboxSelectionButtons[buttonIndex].gameObject.SetActive(true);

                buttonIndex++;
            }
        }

        for (int i = buttonIndex; i < _instantiatedSkyboxSelectionButtons.Count; ++i)
        {
            _instantiatedSkyboxSelectionButtons[i].gameObject.SetActive(false);
        }

        UpdateInterface();
    }

    private void UpdateInterface()
    {
        // Null lists count as empty. After ClearAvailableColoursAndSkyboxes both are null, so
        // hasColoursOrSkyboxes is false and the tabs hide.
        bool hasColoursOrSkyboxes = (_currentSceneColours?.Count ?? 0) > 0 || (_currentSceneSkyboxes?.Count ?? 0) > 0;
        bool hasWorldScenes = _currentWorldScenes.Count > 0;

        _pageTabsContainer.SetActive(hasColoursOrSkyboxes && hasWorldScenes); // Only allow switching tabs if we have both available (i.e. should not happen in collab)

        // With only colours or skyboxes available, jump straight to that page; having only world
        // scenes leaves the mode unchanged.
        if(hasColoursOrSkyboxes == true && hasWorldScenes == false)
        {
            SetSceneSelectionMode(SceneSelectionMode.ColourAndSkybox);
        }
    }

    public void UpdateAllButtons(WorldSceneViewModel worldSceneVM)
    {
        UpdateWorldSceneButtons(worldSceneVM.CurrentLoadedWorldSceneDefinition);
        UpdateSceneColourButtons(worldSceneVM.CurrentSceneColours);
        UpdateSceneSkyboxButtons(worldSceneVM.CurrentSceneSkybox);
    }

    public void ClearAvailableColoursAndSkyboxes()
    {
        // The null view model is stored too, so OnAvailableSceneColoursChanged stops redrawing
        // until a display call supplies one again.
        DisplayCollaborationColoursAndSkyboxes(null, null, null);
    }

    public void UpdateWorldSceneButtons(WorldSceneDefinition currentWorldScene)
    {
        // Null-checked because this pool is only created by DisplayWorldScenes.
        if(_instantiatedWorldSceneSelectionButtons != null)
        {
            foreach (WorldSceneSelectionButton selectionButton in _instantiatedWorldSceneSelectionButtons)
            {
                selectionButton.UpdateSelectedState(currentWorldScene);
            }
        }
    }

    public void UpdateSceneColourButtons(SceneColoursDefinition currentColour)
    {
        // Expects DisplaySceneColours to have run at least once, since this pool list is created
        // there.
        foreach (SceneColourSelectionButton selectionButton in _instantiatedColourSelectionButtons)
        {
            selectionButton.UpdateSelectedState(currentColour);
        }
    }

    public void UpdateSceneSkyboxButtons(SceneSkyboxDefinition currentSkybox)
    {
        // Expects DisplaySceneSkyboxes to have run first, since this pool list is created there.
        foreach (SceneSkyboxSelectionButton selectionButton in _instantiatedSkyboxSelectionButtons)
        {
            selectionButton.UpdateSelectedState(currentSkybox);
        }
    }
}
