/*
 * Controls the scenery around the user, which is either a world scene loaded additively from an
 * asset bundle or a pair of scene colours and skybox. Initialise runs once, from Start or from the
 * first LoadWorldScene call. It subscribes to manager and gesture events, fills the selection
 * panel and picks the starting scenery. A world scene loads in a coroutine that loads the bundle,
 * unloads the previous scene, loads and activates the new one, sets its layers and records it as
 * current. Choosing colours or a skybox clears the current world scene reference, and loading a
 * world scene clears colours and skybox, so only one kind of scenery is current at a time. Choices
 * persist as PlayerPrefs indices and through the manager's last-loaded world scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Assertions;
using SceneAssets;

using Solrelia.Minimap;

using XR;
using XR.General;
using XR.External;
using XR.Utility;

/// <summary>
/// View Model for a World Scene.
/// </summary>
public class WorldSceneViewModel : MonoBehaviour
{
    /// <summary>
    /// Layer given to the loaded world scene's objects by SetWorldSceneLayers after each load.
    /// </summary>
    private const string SCENE_SURROUNDS_LAYER_NAME = "SceneGeometry";
    /// <summary>
    /// Layer left out of the culling mask of the world scene's main dynamic light.
    /// </summary>
    private const string IGNORE_DIRECTIONAL_LIGHT_LAYER_NAME = "IgnoreDirectionalLight";

    /// <summary>
    /// These PlayerPrefs keys hold indices into the colour and skybox lists, where -1 means no
    /// saved choice.
    /// </summary>
    private const string PPREFKEY_SCENE_COLOURS = "SceneColour";
    private const string PPREFKEY_SCENE_SKYBOX = "SceneSkybox";

    /// <summary>
    /// True from the start of BackgroundLoadWorldScene until the scene is shown or reported broken,
    /// and it blocks new loads and scene cycling.
    /// </summary>
    public bool IsLoadingScene { get; private set; }
    /// <summary>
    /// Set only when a load attempt finds that no world scenes remain.
    /// </summary>
    public bool IsError { get; private set; }

    [SerializeField]
    private WorldSceneMode _mode;
    public WorldSceneMode Mode
    {
        get { return _mode; }
    }

    public WorldSceneDefinition ActiveWorldScene
    {
        get { return _currentLoadedWorldScene; }
    }

    /// <summary>
    /// A set of unity layers that indicate which game objects should not have their layers changed to the world scene layer (SceneGeometry)
    /// </summary>
    [SerializeField]
    private LayerMask _worldSceneLayersToLeaveUnchanged;

    /// <summary>
    /// For example, with 4 colours and 3 world scenes this gives 7 in single user mode, and in
    /// collaboration it gives 4 unless world scenes are allowed; any other mode gives 0, and
    /// skyboxes are not counted.
    /// </summary>
    public int SceneSurroundsCount
    {
        get
        {
            switch (_mode)
            {
                // Single User Mode
                case WorldSceneMode.SingleUser:
                    return _sceneColoursManager.ColoursCount + _worldSceneManager.Count;

                // Collaboration Mode
                case WorldSceneMode.Collaboration:
                    return _sceneColoursManager.ColoursCount + (_useWorldScenesInCollaboration ? _worldSceneManager.Count : 0);

                default:
                    return 0;
            }
        }
    }

    public WorldSceneDefinition CurrentLoadedWorldSceneDefinition
    {
        get { return _currentLoadedWorldScene; }
    }

    public SceneColoursDefinition CurrentSceneColours
    {
        get { return _currentSceneColours; }
    }

    public SceneSkyboxDefinition CurrentSceneSkybox
    {
        get { return _currentSceneSkybox; }
    }

    public int CurrentWorldSceneIndex
    {
        // -1 when no world scene is loaded or the loaded one has left the manager's list; the
        // colour and skybox indices below follow the same rule.
        get { return ((_currentLoadedWorldScene != null && _worldSceneManager.WorldScenes.Contains(_currentLoadedWorldScene)) ? _worldSceneManager.WorldScenes.IndexOf(_currentLoadedWorldScene) : -1); }
    }

    public int CurrentSceneColoursIndex
    {
        get { return ((_currentSceneColours != null && _sceneColoursManager.Colours.Contains(_currentSceneColours)) ? _sceneColoursManager.Colours.IndexOf(_currentSceneColours) : -1); }
    }

    public int CurrentSceneSkyboxIndex
    {
        get { return ((_currentSceneSkybox != null && _sceneColoursManager.Skyboxes.Contains(_currentSceneSkybox)) ? _sceneColoursManager.Skyboxes.IndexOf(_currentSceneSkybox) : -1); }
    }

    /// <summary>
    /// Invoked after a world scene finishes loading, and after colours or a skybox are selected,
    /// respectively.
    /// </summary>
    public Action WorldSceneLoadCompletedCallback;
    public Action<SceneColoursDefinition> SceneColourSelectedCallback;
    public Action<SceneSkyboxDefinition> SceneSkyboxSelectedCallback;

    private bool HasSceneColoursAndSkyboxes
    {
        // Both lists need at least one entry before LoadFirstScene can start with colours and a
        // skybox.
        get { return _sceneColoursManager.SkyboxesCount > 0 && _sceneColoursManager.ColoursCount > 0; }
    }

    private WorldSceneDefinition _currentLoadedWorldScene;
    private SceneColoursDefinition _currentSceneColours;
    private SceneSkyboxDefinition _currentSceneSkybox;

    private WorldSceneManager _worldSceneManager;
    private SceneColoursManager _sceneColoursManager;
    private SceneSelectionPanel _sceneSelectionPanel;

    private GazeManagerDesktop _gazeManager;
    private Camera _mainCamera;

    /// <summary>
    /// Bundle of the loaded world scene, kept so it can be released with Unload(true) when replaced
    /// or on destroy.
    /// </summary>
    private AssetBundle _loadedBundle;

    private bool _hasInitialised;
    private bool _useWorldScenesInCollaboration;

    /// <summary>
    /// Guards UnloadCurrentWorldScene against running twice at once.
    /// </summary>
    private bool _unloadingAdditiveScene;
    /// <summary>
    /// Empty when no world scene is loaded; SceneManager lookups use this name.
    /// </summary>
    private string _loadedSceneName;

    /// <summary>
    /// Used to ignore dynamic lights when culling the scene.
    /// </summary>
    private LayerMask _worldSceneLightCullingMask;

    /// <summary>
    /// Initialisation.
    /// </summary>
    public void Initialise()
    {
        // Early out.
        if (_hasInitialised)
        {
            // The guard makes the calls from Start and from every LoadWorldScene harmless after
            // the first.
            return;
        }

        _worldSceneManager = WorldSceneManager.Instance;
        _sceneColoursManager = SceneColoursManager.Instance;
        _sceneSelectionPanel = SceneSelectionPanel.Instance;
        _gazeManager = GazeManagerDesktop.Instance;
        _mainCamera = _gazeManager.FPSCamera;

        // The inverted mask covers every layer except IgnoreDirectionalLight; if that layer name
        // is undefined, GetMask gives 0 and the mask covers all layers.
        _worldSceneLightCullingMask = ~LayerMask.GetMask(IGNORE_DIRECTIONAL_LIGHT_LAYER_NAME);

        _useWorldScenesInCollaboration = PreferenceManager.Instance.AllowWorldScenesInCollaboration;

        _worldSceneManager.AvailableWorldScenesChanged += OnAvailableWorldScenesChanged;
        // Called once right away so the panel shows the current list before any change event
        // fires.
        OnAvailableWorldScenesChanged();

        _sceneColoursManager.AvailableSceneColoursChanged += OnAvailableSceneColoursChanged;
        _sceneColoursManager.NewSceneColourAdded += OnNewSceneColourAdded;
        _sceneColoursManager.SceneColourEdited += OnSceneColourEdited;
        _sceneColoursManager.SceneColourDeleted += OnSceneColourDeleted;

        BaseGestureManager.Instance.CycleSceneButtonPressed += OnCycleSceneButtonPressed;

        // Set before LoadFirstScene, because that can reach LoadWorldScene, which calls Initialise
        // again and must hit the early out.
        _hasInitialised = true;

        _sceneSelectionPanel.DisplayCollaborationColoursAndSkyboxes(_sceneColoursManager.Colours, _sceneColoursManager.Skyboxes, this);

        LoadFirstScene();
    }

    private void OnAvailableWorldScenesChanged()
    {
        _sceneSelectionPanel.DisplayWorldScenes(_worldSceneManager.WorldScenes, this);
    }

    private void OnAvailableSceneColoursChanged()
    {
        _sceneSelectionPanel.DisplaySceneColours(_sceneColoursManager.Colours, this);
    }

    private void OnNewSceneColourAdded(SceneColoursDefinition newColourDef)
    {
        SetCurrentSceneColours(newColourDef, false);
    }

    private void OnSceneColourEdited(SceneColoursDefinition editedColourDef)
    {
        if (_currentSceneColours == editedColourDef)
        {
            SetCurrentSceneColours(editedColourDef, false);
        }
    }

    private void OnSceneColourDeleted(SceneColoursDefinition deletedColourDef)
    {
        if (_currentSceneColours == deletedColourDef)
        {
            // Falls back to the first colours, so at least one colour definition must remain after
            // a deletion.
            SetCurrentSceneColours(_sceneColoursManager.Colours[0], false);
        }
    }

    public void LoadFirstScene()
    {
        // Startup priority is the last loaded world scene, then the saved colour and skybox
        // indices, then cycling to the first world scene.
        WorldSceneDefinition worldSceneToLoad = _worldSceneManager.GetLastLoadedWorldScene();

        int colourIndex = PlayerPrefs.GetInt(PPREFKEY_SCENE_COLOURS, -1);
        int skyboxIndex = PlayerPrefs.GetInt(PPREFKEY_SCENE_SKYBOX, -1);

        if (worldSceneToLoad != null)
        {
            LoadWorldScene(worldSceneToLoad);
        }
        else if (HasSceneColoursAndSkyboxes)
        {
            SceneColoursDefinition startupColours = _sceneColoursManager.Colours[0];
            // A saved index out of range, such as 5 when only 3 colours exist, falls back to index
            // 0.
            if (colourIndex > -1 && colourIndex < _sceneColoursManager.ColoursCount)
            {
                startupColours = _sceneColoursManager.Colours[colourIndex];
            }

            SceneSkyboxDefinition startupSkybox = _sceneColoursManager.Skyboxes[0];
            if (skyboxIndex > -1 && skyboxIndex < _sceneColoursManager.SkyboxesCount)
            {
                startupSkybox = _sceneColoursManager.Skyboxes[skyboxIndex];
            }

            // Colours go first: with no skybox yet, SetCurrentSceneColours selects Skyboxes[0],
            // and the next line then replaces it with the saved skybox.
            SetCurrentSceneColours(startupColours, false);
            SetCurrentSceneSkybox(startupSkybox);
        }
        else
        {
            // Let scenery cycle and load the first scene we can
            LoadNextWorldScene();
        }
    }

    /// <summary>
    /// Does nothing while another unload is running. onUnloadCompleteAction is invoked only when a
    /// named scene was actually unloaded.
    /// </summary>
    public IEnumerator UnloadCurrentWorldScene(Action onUnloadCompleteAction)
    {
        if (_unloadingAdditiveScene == false)
        {
            _unloadingAdditiveScene = true;

            if (!string.IsNullOrEmpty(_loadedSceneName))
            {
                // Root objects are deactivated first so the old scene disappears at once while the
                // asynchronous unload runs.
                SetWorldSceneObjectsActiveState(false);
                AsyncOperation unloadOp = SceneManager.UnloadSceneAsync(_loadedSceneName);

                yield return StartCoroutine(MonitorUnload(unloadOp, onUnloadCompleteAction));
            }
            
            if (_loadedBundle != null)
            {
                // Unload(true) also destroys every object loaded from the bundle.
                _loadedBundle.Unload(true);
            }

            _currentLoadedWorldScene = null;
            _loadedSceneName = string.Empty;

            _unloadingAdditiveScene = false;
        }
    }

    private IEnumerator MonitorUnload(AsyncOperation unloadOp, Action onUnloadCompleteAction)
    {
        // Wait until scene is unloaded.
        while(unloadOp.isDone == false)
        {
            // Polls once per frame until the unload operation reports done.
            yield return null;
        }

        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        // After two end-of-frame waits, the light probe tetrahedralization is rebuilt, since the
        // unloaded scene's probes are gone.
        LightProbes.TetrahedralizeAsync();
        if (onUnloadCompleteAction != null)
        {
            onUnloadCompleteAction.Invoke();
        }
    }

    public void SetWorldSceneLayers(string layer)
    {
        int layerIndex = LayerMask.NameToLayer(layer);

        // NameToLayer returns -1 for an undefined layer name.
        if (layerIndex < 0)
        {
            Debug.LogError("Failed to resolve layer index for layer with name = " + layer);
            return;
        }

        Scene worldScene = SceneManager.GetSceneByName(_loadedSceneName);
        if (worldScene.IsValid())
        {
            GameObject[] sceneRootObjects = worldScene.GetRootGameObjects();
            Light possibleDynamicLight = FindMainDynamicLight(sceneRootObjects);
            if (possibleDynamicLight != null)
            {
                Debug.LogWarningFormat("Found dynamic light with name {0}, setting culling mask to everything except IgnoreDynamicLight", possibleDynamicLight.name);
                // The main dynamic light stops lighting objects on the IgnoreDirectionalLight
                // layer.
                possibleDynamicLight.cullingMask = _worldSceneLightCullingMask;
            }

            foreach (GameObject rootObject in sceneRootObjects)
            {
                // Roots whose name contains "teleport" in any letter case keep their layers, and
                // the serialized mask is passed on for layers to leave unchanged.
                if (rootObject.name.ToLower().Contains("teleport") == false)
                {
                    UnityHelpers.SetLayerRecursively(rootObject, layerIndex, _worldSceneLayersToLeaveUnchanged);
                }
            }
        }
        else
        {
            Debug.LogError("Couldn't get scene from scene with name: " + _loadedSceneName);
        }
    }

    public void SetWorldSceneObjectsActiveState(bool active)
    {
        var worldScene = SceneManager.GetSceneByName(_loadedSceneName);
        foreach (var g in worldScene.GetRootGameObjects())
        {
            g.SetActive(active);
        }
    }

    /// <summary>
    /// Returns the first Realtime or Mixed light, taking roots in order and each root's active
    /// children as GetComponentsInChildren lists them; Baked lights are skipped, and null means
    /// none was found.
    /// </summary>
    public Light FindMainDynamicLight(GameObject[] sceneRootObjects)
    {
        // Find all lights and store them in an array.
        List<Light> allLights = new List<Light>();
        foreach (GameObject sceneRoot in sceneRootObjects)
        {
            List<Light> lightQuery = sceneRoot.GetComponentsInChildren<Light>().ToList();

            // Find the first realtime baked light.
            foreach (Light light in lightQuery)
            {
                if (light.bakingOutput.lightmapBakeType == LightmapBakeType.Realtime || light.bakingOutput.lightmapBakeType == LightmapBakeType.Mixed)
                {
                    return light;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false with both out values null when the loaded scene name does not resolve to a
    /// valid scene.
    /// </summary>
    public bool FindAllLightsInScene(out List<Light> allLights, out Light mainDynamicLight)
    {
        bool allLightsFound = false;

        allLights = null;
        mainDynamicLight = null;

        Scene worldScene = SceneManager.GetSceneByName(_loadedSceneName);
        if (worldScene.IsValid())
        {
            GameObject[] sceneRootObjects = worldScene.GetRootGameObjects();
            FindAllLights(sceneRootObjects, out allLights, out mainDynamicLight);
            allLightsFound = true;
        }

        return allLightsFound;
    }

    /// <summary>
    /// Gathers every active light under each root and picks the main dynamic light by the same
    /// first Realtime-or-Mixed rule as FindMainDynamicLight.
    /// </summary>
    private void FindAllLights(GameObject[] sceneRootObjects, out List<Light> allLights, out Light mainDynamicLight)
    {
        allLights = new List<Light>();
        mainDynamicLight = null;

        Light[] lightsInChild = null;

        foreach (GameObject sceneRoot in sceneRootObjects)
        {
            lightsInChild = sceneRoot.GetComponentsInChildren<Light>();

            foreach (Light light in lightsInChild)
            {
                if (mainDynamicLight == null)
                {
                    if (light.bakingOutput.lightmapBakeType == LightmapBakeType.Realtime ||
                        light.bakingOutput.lightmapBakeType == LightmapBakeType.Mixed)
                    {
                        mainDynamicLight = light;
                    }
                }
            }

            if (lightsInChild != null)
            {
                allLights.AddRange(lightsInChild);
            }
        }
    }

    /// <summary>
    /// Sets the current world scene to the given world scene
    /// </summary>
    public void SetCurrentWorldScene(WorldSceneDefinition worldScene)
    {
        LoadWorldScene(worldScene);
    }

    private void OnWorldSceneLoadComplete(WorldSceneDefinition worldScene)
    {
        // Loading a world scene clears colours and skybox, and resetting both PlayerPrefs indices
        // to -1 makes the next startup rely on the saved world scene instead.
        _currentLoadedWorldScene = worldScene;
        _currentSceneColours = null;
        _currentSceneSkybox = null;

        _worldSceneManager.SaveLastLoadedWorldScene(worldScene);

        PlayerPrefs.SetInt(PPREFKEY_SCENE_COLOURS, -1);
        PlayerPrefs.SetInt(PPREFKEY_SCENE_SKYBOX, -1);
        
        if (WorldSceneLoadCompletedCallback != null)
        {
            WorldSceneLoadCompletedCallback();
        }

        _sceneSelectionPanel.UpdateAllButtons(this);
    }

    /// <summary>
    /// Selecting colours clears the current world scene reference; when keepLastLoadedWorldScene is
    /// false, the manager's saved world scene is cleared too, so the next startup restores colours.
    /// </summary>
    public void SetCurrentSceneColours(SceneColoursDefinition colours, bool keepLastLoadedWorldScene)
    {
        _currentSceneColours = colours;
        _currentLoadedWorldScene = null;

        if (!keepLastLoadedWorldScene)
        {
            _worldSceneManager.ClearLastLoadedWorldScene();
        }

        if (SceneColourSelectedCallback != null)
        {
            SceneColourSelectedCallback(colours);
        }

        // IndexOf gives -1 for colours not in the list, which LoadFirstScene treats as no saved
        // choice.
        PlayerPrefs.SetInt(PPREFKEY_SCENE_COLOURS, _sceneColoursManager.Colours.IndexOf(colours));

        _sceneSelectionPanel.UpdateAllButtons(this);
        // Colours and skybox fill each other in: each setter assigns its own field first, so the
        // call back into the other setter stops after one step, for example skybox s with no
        // colours leads to Colours[0], which sees s and stops.
        if (_currentSceneSkybox == null)
        {
            SetCurrentSceneSkybox(_sceneColoursManager.Skyboxes[0]);
        }
    }

    public void SetCurrentSceneSkybox(SceneSkyboxDefinition skybox)
    {
        _currentSceneSkybox = skybox;

        if (SceneSkyboxSelectedCallback != null)
        {
            SceneSkyboxSelectedCallback(skybox);
        }

        PlayerPrefs.SetInt(PPREFKEY_SCENE_SKYBOX, _sceneColoursManager.Skyboxes.IndexOf(skybox));

        _sceneSelectionPanel.UpdateAllButtons(this);
        if (_currentSceneColours == null)
        {
            SetCurrentSceneColours(_sceneColoursManager.Colours[0], false);
        }
    }

    /// <summary>
    /// Loads the provided World Scene.
    /// </summary>
    public void LoadWorldScene(WorldSceneDefinition worldScene)
    {
        // Makes the managers available when this is called before Start.
        Initialise();

        // Ignored while loading, when the scene is already current, or when the manager no longer
        // lists it.
        if (IsLoadingScene == false && worldScene != CurrentLoadedWorldSceneDefinition && _worldSceneManager.WorldScenes.Contains(worldScene))
        {
            StartCoroutine(BackgroundLoadWorldScene(worldScene));
        }
    }

    private void OnCycleSceneButtonPressed()
    {
        if (IsLoadingScene == false)
        {
            LoadNextSceneryCombination();
        }
    }

    private void LoadNextWorldScene()
    {
        // Only logs and returns when the manager has no world scenes.
        if (_worldSceneManager.Count < 1)
        {
            Debug.LogError("No World Scenes but LoadNextWorldSceneCalled");
            return;
        }

        if (CurrentWorldSceneIndex == -1 || _worldSceneManager.Count > 1)
        {
            // With 3 scenes, current -1 gives 0 and current 2 wraps to 0; with a single scene
            // already loaded, the condition fails and nothing is reloaded.
            int nextIndex = (CurrentWorldSceneIndex + 1) % _worldSceneManager.Count;
            LoadWorldScene(_worldSceneManager.WorldScenes[nextIndex]);
        }
    }

    private void LoadNextSceneryCombination()
    {
        // If there are no World Scenes, then we can't cycle on changing that, just do the other stuff
        if (_worldSceneManager.Count > 0 && _currentLoadedWorldScene != null && CurrentWorldSceneIndex < _worldSceneManager.Count - 1)
        {
            LoadNextWorldScene();
        }
        else if (CurrentSceneSkyboxIndex < _sceneColoursManager.Skyboxes.Count - 1)
        {
            SetCurrentSceneSkybox(_sceneColoursManager.Skyboxes[CurrentSceneSkyboxIndex + 1]);

            if (_currentSceneColours == null)
            {
                SetCurrentSceneColours(_sceneColoursManager.Colours[0], false);
            }
        }
        else
        {
            SetCurrentSceneSkybox(_sceneColoursManager.Skyboxes[0]);
            if (CurrentSceneColoursIndex < _sceneColoursManager.ColoursCount - 1)
            {
                SetCurrentSceneColours(_sceneColoursManager.Colours[CurrentSceneColoursIndex + 1], false);
            }
            else
            {
                // In collaboration mode, world scenes are skipped unless the preference allows
                // them.
                if (_worldSceneManager.Count > 0 && (_mode != WorldSceneMode.Collaboration || _useWorldScenesInCollaboration))
                {
                    LoadNextWorldScene();
                }
                else
                {
                    // Go back to the start
                    SetCurrentSceneColours(_sceneColoursManager.Colours[0], false);
                    SetCurrentSceneSkybox(_sceneColoursManager.Skyboxes[0]);
                }
            }
        }
    }

    private IEnumerator BackgroundLoadWorldScene(WorldSceneDefinition worldScene)
    {
        // Set first so LoadWorldScene and the cycle button ignore requests during the load.
        IsLoadingScene = true;
        bool worldSceneIsBroken = false;

        // A null bundle, a bundle without scenes, or a bundle with an empty scene list marks the
        // scene broken, and the bundle is released where one was loaded.
        AssetBundle sceneBundle = AssetBundle.LoadFromFile(worldScene.SceneFilePath);
        if (sceneBundle == null)
        {
            Debug.LogError("Failed to load bundle: " + worldScene.Name);
            worldSceneIsBroken = true;
        }
        else if (sceneBundle.isStreamedSceneAssetBundle == false)
        {
            Debug.LogError("Ignoring non-scene file: " + worldScene.Name);
            sceneBundle.Unload(true);
            worldSceneIsBroken = true;
        }
        else
        {
            // Load scene from bundle for collision.
            string[] scenePaths = sceneBundle.GetAllScenePaths();
            if (scenePaths != null && scenePaths.Length > 0)
            {
                // The fade canvas covers the swap and is turned off once the new scene is active.
                _gazeManager.SetFadeCanvasState(true);

                if (scenePaths.Length > 1)
                {
                    Debug.LogWarningFormat("Using first scene out of {0} scenes in {1}.", scenePaths.Length, worldScene.Name);
                }

                // The scene is loaded by its file name without extension, taken from the first
                // path in the bundle.
                string sceneName = Path.GetFileNameWithoutExtension(scenePaths[0]);

                // The previous world scene is fully unloaded before the new one starts loading.
                yield return StartCoroutine(UnloadCurrentWorldScene(null));

                AsyncOperation loadOp = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
                loadOp.allowSceneActivation = true;

                while (!loadOp.isDone)
                {
                    yield return null;
                }

                LightProbes.TetrahedralizeAsync();

                // Searches all loaded scenes and returns the first active AbstractBounds found, or
                // null.
                AbstractBounds finalSceneBounds = FindObjectOfType<AbstractBounds>();

                // Set Nav Bounds
                if (_mode == WorldSceneMode.SingleUser)
                {
                    if (finalSceneBounds != null)
                    {
                        NavigationBehaviourDesktop.Instance.SetNavigationBounds(finalSceneBounds.GetBounds());
                    }

                    NavigationBehaviourDesktop.Instance.ResetPlayerPosition();
                }
                
                if (finalSceneBounds != null && finalSceneBounds.GetComponent<Collider>() != null)
                {
                    finalSceneBounds.GetComponent<Collider>().enabled = false;
                }
                
                if (_loadedBundle != null)
                {
                    _loadedBundle.Unload(true);
                }
                // finally assign the loaded bundle so we can free it later.
                _loadedBundle = sceneBundle;
                _loadedSceneName = sceneName;
                // Making the world scene active makes its RenderSettings current, so the skybox
                // check below reads the new scene's skybox.
                SceneManager.SetActiveScene(SceneManager.GetSceneByName(sceneName));
                
                // Let scene load a frame before showing it.
                yield return null;

                // The camera clears to the scene's skybox when it has one, otherwise to a solid
                // colour.
                if (RenderSettings.skybox != null)
                {
                    _mainCamera.clearFlags = CameraClearFlags.Skybox;
                }
                else
                {
                    _mainCamera.clearFlags = CameraClearFlags.SolidColor;
                }

                IsLoadingScene = false;
                _gazeManager.SetFadeCanvasState(false);

                // Layers are assigned before OnWorldSceneLoadComplete, which records the scene and
                // fires WorldSceneLoadCompletedCallback.
                SetWorldSceneLayers(SCENE_SURROUNDS_LAYER_NAME);
                OnWorldSceneLoadComplete(worldScene);

                // Asks the minimap to re-render after 5 frames so it captures the new scene.
                MinimapManager.Instance.UpdateMapRenderAfterFrames(5);
            }
            else
            {
                Debug.LogError("No scenes were found in: " + worldScene.Name);
                sceneBundle.Unload(true);
                worldSceneIsBroken = true;
            }
        }

        if (worldSceneIsBroken)
        {
            // Loads the first remaining world scene in its place.
            ReportWorldSceneBroken(worldScene);
        }

        // final check, if there are no world scenes available, we have a major error, this should never occur due to our testing, but as a fallback just to account
        if (_worldSceneManager.Count == 0)
        {
            IsLoadingScene = false;
            IsError = true;
        }
    }

    private void ReportWorldSceneBroken(WorldSceneDefinition brokenWorldScene)
    {
        // Cleared before LoadWorldScene, whose guard would otherwise reject the replacement load
        // started here.
        IsLoadingScene = false;

        Debug.LogError("Broken World Scene found, loading first available World Scene");
        _worldSceneManager.ReportWorldSceneBroken(brokenWorldScene);

        if (_worldSceneManager.Count > 0)
        {
            LoadWorldScene(_worldSceneManager.WorldScenes[0]);
        }
        else
        {
            Debug.LogError("No World Scenes remaining");
        }
    }

    // Start is called before the first frame update
    private void Start()
    {
        Initialise();
    }

    private void OnDestroy()
    {
        BaseGestureManager.Instance.CycleSceneButtonPressed -= OnCycleSceneButtonPressed;

        if(_worldSceneManager != null)
        {
            _worldSceneManager.AvailableWorldScenesChanged -= OnAvailableWorldScenesChanged;
        }

        if (_sceneColoursManager != null)
        {
            _sceneColoursManager.AvailableSceneColoursChanged -= OnAvailableSceneColoursChanged;
            _sceneColoursManager.NewSceneColourAdded -= OnNewSceneColourAdded;
            _sceneColoursManager.SceneColourEdited -= OnSceneColourEdited;
            _sceneColoursManager.SceneColourDeleted -= OnSceneColourDeleted;

            // Custom scene colours are written to the cache as the object is destroyed.
            _sceneColoursManager.SaveCustomSceneColoursToCache();
        }

        if (_loadedBundle != null)
        {
            // Releases the bundle of the current world scene, along with its loaded objects.
            _loadedBundle.Unload(true);
        }
    }
}

/// <summary>
/// Serializable holder for one layer index, exposed both as the index and as a single-bit mask.
/// </summary>
[Serializable]
public class SingleUnityLayer
{
    [SerializeField]
    private int m_LayerIndex = 0;

    /// <summary>
    /// The index of the layer (0 to 31).
    /// </summary>
    public int LayerIndex
    {
        get { return m_LayerIndex; }
    }

    /// <summary>
    /// Sets the layer index if it lies within the accepted range.
    /// </summary>
    public void Set(int _layerIndex)
    {
        // Only 1 to 31 are accepted; 0, negative values and values of 32 or more leave the stored
        // index unchanged.
        if (_layerIndex > 0 && _layerIndex < 32)
        {
            m_LayerIndex = _layerIndex;
        }
    }

    /// <summary>
    /// Returns a bit mask representing a single Layer.
    /// Typically used with such things as camera culling masks.
    /// </summary>
    public int Mask
    {
        // Shifts one bit into place, for example index 8 gives 256.
        get { return 1 << m_LayerIndex; }
    }

} // end public class SingleUnityLayer
