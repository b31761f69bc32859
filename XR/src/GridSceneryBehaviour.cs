/*
 * Sizes and dresses the grid room around the loaded model, and switches between that room and
 * separately loaded world scenes. Awake runs a one-time setup that copies the room materials,
 * places the walls for the first size entry and registers handlers with the application manager
 * and the world scene view model. Each model load calls SetRoomSize, which only ever steps up to a
 * larger size entry and then animates the walls outward. Choosing a colour or skybox unloads any
 * world scene, makes the main scene active again and refreshes lights, reflections, navigation
 * bounds and the minimap. A loaded world scene hides the room instead.
 */
using System.Collections;
using System.Collections.Generic;
using Solrelia.GraphicsSettings;
using Solrelia.Minimap;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.External;
using XR.General;

/// <summary>
/// Controls the grid room that surrounds the loaded model: its size, colours, skybox and lighting.
/// </summary>
public class GridSceneryBehaviour : MonoBehaviour
{
    /// <summary>
    /// Set during initialisation to the instance that ran it; this class never clears it.
    /// </summary>
    public static GridSceneryBehaviour Instance;

    /// <summary>
    /// Turns the floor grid's local scale into its texture tiling, e.g. a scale of 2 gives a tiling
    /// of 0.25.
    /// </summary>
    private const float GRID_TEX_SCALE_FACTOR = 0.125f;

    [SerializeField] private WorldSceneViewModel _worldSceneVM;
    [SerializeField] private Light _mainSceneLight;
    [SerializeField] private GameObject _floorCollider;

    [Header("Room Size Behaviour")]
    [Tooltip("In the order: North (+Z), South (-Z), East (+X), West (-X)")]
    [SerializeField] private Transform[] walls;
    /// <summary>
    /// Wall height and vertical placement use this value, not the per-size Height, which only sets
    /// the collider and navigation bounds.
    /// </summary>
    [SerializeField] private int height = 4;
    /// <summary>
    /// SetRoomSize picks the highest index whose ModelDiameter the model exceeds, so growth follows
    /// list order: entries ascending in ModelDiameter and Width give steadily larger rooms.
    /// </summary>
    [SerializeField] private List<GridSizeOptions> _sizeSettings = new List<GridSizeOptions>();

    [Header("Room Appearance")]
    [SerializeField] private GameObject _floorGrid;
    [SerializeField] private GameObject _floorBase;

    [Header("Original Room Materials")]
    [SerializeField] private Material _floorBaseMaterial;
    [SerializeField] private Material _floorBaseTransparentMaterial;
    [SerializeField] private Material _floorGridMaterial;
    [SerializeField] private Material _wallBaseMaterial;
    [SerializeField] private Material _wallGridMaterial;
    [SerializeField] private ReflectionProbe _realtimeReflectionProbe;
    /// <summary>
    /// Widths above this rescale the floor pieces and floor collider to the room; smaller widths
    /// leave their scales as authored.
    /// </summary>
    [SerializeField] private int _floorScaleThresholdWidth;

    [Header("Caldedor Layers")]
    [SerializeField] private SingleUnityLayer _caldedorScanLayer;
    [SerializeField] private SingleUnityLayer _caldedorModelLayer;

    private NavigationBehaviourDesktop _navigationBehaviour;
    private GraphicsSettingsManager _graphicsSettingsChangeManager;
    private bool _hasInitialised;
    /// <summary>
    /// Per-instance copies of the assigned materials, so colour and tiling changes do not alter the
    /// shared material assets.
    /// </summary>
    private Material _wallBaseMatInstance;
    private Material _wallGridMatInstance;
    private Material _floorBaseMatInstance;
    private Material _floorBaseTransparentMatInstance;
    private Material _floorGridMatInstance;
    private BoxCollider _collider;
    private Bounds _navigableBounds;
    private Coroutine _expand;
    private Scene _mainScene;
    /// <summary>
    /// True while the floor base renders with the transparent copy, which is chosen when the base
    /// colour's alpha is below 1.
    /// </summary>
    private bool _transparentBaseMaterial;
    private bool _caldedorLightingState;
    /// <summary>
    /// Index into _sizeSettings of the size in use; -1 before the first SetRoomSize, which forces
    /// that first call to apply and makes it place the walls without animation.
    /// </summary>
    private int _currentSize = -1;

    private void Initialise()
    {
        // Guarded so setup runs once; materials are copied before SetRoomSize because it reads and
        // writes the copied floor and wall instances.
        if (!_hasInitialised)
        {
            Instance = this;
            _navigationBehaviour = NavigationBehaviourDesktop.Instance;
            _graphicsSettingsChangeManager = GraphicsSettingsManager.Instance;
            _mainScene = gameObject.scene;
            GetMaterialInstances();
            _collider = GetComponent<BoxCollider>();
            _navigableBounds = default(Bounds);

            // Wall sizing and placement index walls 0 to 3 directly, so with any other count no
            // model-load handler is registered and the initial sizing is skipped.
            if (walls.Length != 4)
            {
                Debug.LogError("Invalid configuration for Room Size!");
            }
            else
            {
                // A diameter of 0 exceeds no non-negative threshold, so this applies the first
                // entry and places the walls directly while _currentSize is still -1.
                SetRoomSize(0f);
                ApplicationManager.Instance.OnModelLoaded = SetRoomSize;
            }

            ApplicationManager.Instance.GridSceneryBehaviour = this;
            _worldSceneVM.WorldSceneLoadCompletedCallback = OnWorldSceneLoadCompleted;
            _worldSceneVM.SceneColourSelectedCallback = OnSceneColourSelected;
            _worldSceneVM.SceneSkyboxSelectedCallback = OnSceneSkyboxSelected;

            // Adds a custom largest size only when the preference exceeds the last entry's width;
            // e.g. 60 gives width and height 60 with a threshold of 39.6. The cast drops any
            // fraction.
            int customMaxBounds = (int)PreferenceManager.Instance.CustomMaxBoundsValue;
            if (customMaxBounds > _sizeSettings[_sizeSettings.Count - 1].Width)
            {
                GridSizeOptions customSize = new GridSizeOptions(customMaxBounds, customMaxBounds * 0.66f, customMaxBounds);
                _sizeSettings.Add(customSize);
            }

            // float.MaxValue exceeds every threshold, so the room goes to the last entry,
            // including a custom size added just above.
            if (PreferenceManager.Instance.MaximiseCollaborationBounds)
            {
                SetRoomSize(float.MaxValue);
            }

            _hasInitialised = true;
        }
    }

    public void SetNavigationBoundsFromCurrentRoomSize()
    {
        // Pushes the bounds last computed by SetRoomSize to the navigation behaviour.
        _navigationBehaviour.SetNavigationBounds(_navigableBounds);
    }

    private void SetRoomSize(float modelDiameter)
    {
        // Scans from the last entry down and takes the first whose ModelDiameter the model
        // exceeds; with thresholds 0, 5, 10 a diameter of 7 gives index 1, and a diameter at or
        // below every threshold falls back to index 0.
        int sizeIndex = 0;
        for (int i = _sizeSettings.Count - 1; i >= 0; i--)
        {
            if (modelDiameter > _sizeSettings[i].ModelDiameter)
            {
                sizeIndex = i;
                break;
            }
        }

        // The room only grows: an equal or smaller index leaves everything unchanged, so loading a
        // smaller model never shrinks it.
        if (sizeIndex > _currentSize)
        {
            float width = _sizeSettings[sizeIndex].Width;
            float roomHeight = _sizeSettings[sizeIndex].Height;
            float halfWidth = width / 2f;
            float halfHeight = height / 2f;
            // The collider and navigation box are one unit narrower than the room, e.g. width 20
            // gives 19, and centred at half the room height so the box rests on y = 0.
            int boundsWidth = (int)width - 1;

            Vector3 boundsSize = new Vector3(boundsWidth, roomHeight, boundsWidth);
            Vector3 boundsCentre = new Vector3(0f, roomHeight / 2f, 0f);
            _collider.size = boundsSize;
            _collider.center = boundsCentre;
            _navigableBounds.size = boundsSize;
            _navigableBounds.center = boundsCentre;
            SetNavigationBoundsFromCurrentRoomSize();

            // Uses the floor grid tiling and floor base scale as they stand before the floor
            // rescale further down in this call.
            float wallTexScaleX = width * _floorGridMatInstance.mainTextureScale.x;
            float wallTexScaleY = height * _floorGridMatInstance.mainTextureScale.x;
            _wallGridMatInstance.mainTextureScale = new Vector2(wallTexScaleX, wallTexScaleY) / _floorBase.transform.localScale.x;

            // Floor meshes are scaled to width / 100 and the floor collider to width, e.g. width
            // 200 gives 2 and 200; the grid tiling then becomes 2 × 0.125 = 0.25.
            if (width > _floorScaleThresholdWidth)
            {
                Vector3 floorColliderScale = Vector3.one * width;
                Vector3 floorScale = floorColliderScale / 100f;
                _floorGrid.transform.localScale = floorScale;
                _floorBase.transform.localScale = floorScale;
                _floorCollider.transform.localScale = floorColliderScale;
                _floorGridMatInstance.mainTextureScale = new Vector2(_floorGrid.transform.localScale.x, _floorGrid.transform.localScale.y) * GRID_TEX_SCALE_FACTOR;
            }

            Vector3 wallScale = new Vector3(width, height, 1f);
            for (int i = 0; i < walls.Length; i++)
            {
                walls[i].localScale = wallScale;
            }

            // After the first size, walls slide out over time; a running expansion is stopped
            // first so only one coroutine moves them, and the new one starts from where the walls
            // are.
            if (_currentSize >= 0)
            {
                if (_expand != null)
                {
                    StopCoroutine(_expand);
                }
                _expand = StartCoroutine(ExpandWalls(width));
            }
            else
            {
                // North and south sit on ±Z, east and west on ±X, at half the width and half the
                // wall height.
                walls[0].localPosition = new Vector3(0f, halfHeight, halfWidth);
                walls[1].localPosition = new Vector3(0f, halfHeight, -halfWidth);
                walls[2].localPosition = new Vector3(halfWidth, halfHeight, 0f);
                walls[3].localPosition = new Vector3(-halfWidth, halfHeight, 0f);
            }

            _currentSize = sizeIndex;
        }
    }

    private IEnumerator ExpandWalls(float to)
    {
        float value = 0f;
        // Reads the current width from the north wall's z, so an interrupted expansion continues
        // from where it stopped. value grows by half the frame time, so the move takes about two
        // seconds; Mathf.SmoothStep clamps its parameter, so the last frame lands exactly on the
        // target.
        float from = walls[0].localPosition.z * 2f;
        float halfHeight = height / 2f;

        do
        {
            // Yields before the first move, so the walls start moving on the next frame.
            yield return null;
            value += Time.deltaTime / 2f;
            float halfWidth = Mathf.SmoothStep(from, to, value) / 2f;
            walls[0].localPosition = new Vector3(0f, halfHeight, halfWidth);
            walls[1].localPosition = new Vector3(0f, halfHeight, -halfWidth);
            walls[2].localPosition = new Vector3(halfWidth, halfHeight, 0f);
            walls[3].localPosition = new Vector3(-halfWidth, halfHeight, 0f);
        }
        while (value < 1f);

        // Cleared so _expand is null whenever no expansion runs; reflections are refreshed once
        // the walls are in place.
        _expand = null;
        _realtimeReflectionProbe.RenderProbe();
    }

    private void GetMaterialInstances()
    {
        _wallGridMatInstance = new Material(_wallGridMaterial);
        _wallBaseMatInstance = new Material(_wallBaseMaterial);
        _floorGridMatInstance = new Material(_floorGridMaterial);
        _floorBaseMatInstance = new Material(_floorBaseMaterial);
        _floorBaseTransparentMatInstance = new Material(_floorBaseTransparentMaterial);

        _wallGridMatInstance.name = "Wall Grid Material Instance";
        _wallBaseMatInstance.name = "Wall Base Material Instance";
        _floorGridMatInstance.name = "Floor Grid Material Instance";
        _floorBaseMatInstance.name = "Floor Base Material Instance";
        _floorBaseTransparentMatInstance.name = "Floor Base Transparent Material Instance";

        AssignMaterialInstances();
    }

    private void AssignMaterialInstances()
    {
        _floorGrid.GetComponent<Renderer>().material = _floorGridMatInstance;
        _floorBase.GetComponent<Renderer>().material = _floorBaseMatInstance;

        foreach (Transform wall in walls)
        {
            wall.GetComponent<Renderer>().material = _wallGridMatInstance;
            // Each wall carries the grid material itself and the base material on its first child,
            // so every wall needs a child with a Renderer.
            wall.GetChild(0).GetComponent<Renderer>().material = _wallBaseMatInstance;
        }
    }

    private void SetGridColours(SceneColoursDefinition colours)
    {
        _wallGridMatInstance.color = colours.GridColor;
        _wallBaseMatInstance.color = colours.BaseColor;
        _floorGridMatInstance.color = colours.GridColor;

        // Any alpha below 1 switches the floor base to the transparent copy; the flag avoids
        // reassigning the renderer material on every colour change. The wall base material is
        // never switched.
        if (colours.BaseColor.a < 1f)
        {
            if (!_transparentBaseMaterial)
            {
                _floorBase.GetComponent<Renderer>().material = _floorBaseTransparentMatInstance;
                _transparentBaseMaterial = true;
            }
            _floorBaseTransparentMatInstance.color = colours.BaseColor;
            // Returns early, so only the transparent copy receives this colour and the opaque copy
            // keeps its previous one.
            return;
        }

        if (_transparentBaseMaterial)
        {
            _floorBase.GetComponent<Renderer>().material = _floorBaseMatInstance;
            _transparentBaseMaterial = false;
        }
        _floorBaseMatInstance.color = colours.BaseColor;
    }

    private void SetSkybox(SceneSkyboxDefinition skybox)
    {
        RenderSettings.skybox = skybox.SkyboxMaterial;
        // Makes the first-person camera clear its background with the skybox.
        BaseGazeManager.Instance.FPSCamera.clearFlags = CameraClearFlags.Skybox;
    }

    private void OnWorldSceneLoadCompleted()
    {
        EnsureCorrectSceneElements();
        SetWallFloorActiveStates(false);
        // Waits for the end of the current frame before rendering the reflection probe.
        StartCoroutine(RenderProbeAfterDelay());
    }

    private IEnumerator RenderProbeAfterDelay()
    {
        yield return new WaitForEndOfFrame();
        _realtimeReflectionProbe.RenderProbe();
    }

    private void SetWallFloorActiveStates(bool active)
    {
        foreach (Transform wall in walls)
        {
            wall.gameObject.SetActive(active);
        }
        _floorBase.SetActive(active);
        _floorGrid.SetActive(active);
    }

    private void EnsureCorrectSceneElements()
    {
        bool isMainSceneActive = SceneManager.GetActiveScene() == _mainScene;
        // The main light is on only in the main scene, and only while Caldedor lighting is off.
        _mainSceneLight.enabled = isMainSceneActive && !_caldedorLightingState;
        // The floor collider stays on in Collaboration mode even when a world scene is active.
        _floorCollider.SetActive(_worldSceneVM.Mode == WorldSceneMode.Collaboration || isMainSceneActive);
        _collider.enabled = isMainSceneActive;

        // Reapplies Caldedor lighting so the lights that came with the world scene are switched
        // off too.
        if (!isMainSceneActive && _caldedorLightingState)
        {
            UpdateCaldedorLightingState();
        }

        UpdateLightsUnderstanding();
    }

    private void OnSceneColourSelected(SceneColoursDefinition colours)
    {
        // The unload is started as a coroutine and not awaited, so the main scene is activated and
        // the room rebuilt while the unload may still be running.
        StartCoroutine(_worldSceneVM.UnloadCurrentWorldScene(null));
        SetMainSceneAsActive();
        SetGridColours(colours);
        PrepareScene();
    }

    private void OnSceneSkyboxSelected(SceneSkyboxDefinition skybox)
    {
        StartCoroutine(_worldSceneVM.UnloadCurrentWorldScene(null));
        SetMainSceneAsActive();
        SetSkybox(skybox);
        PrepareScene();
    }

    private void SetMainSceneAsActive()
    {
        SceneManager.SetActiveScene(_mainScene);
    }

    private void PrepareScene()
    {
        // Walls and floor are shown before the probe render so reflections include them, and
        // EnsureCorrectSceneElements runs after the main scene became active so the main light and
        // room collider come back on.
        SetNavigationBoundsFromCurrentRoomSize();
        SetWallFloorActiveStates(true);
        EnsureCorrectSceneElements();
        _realtimeReflectionProbe.RenderProbe();
        MinimapManager.Instance.UpdateMapRender();
    }

    public void SetCaldedorLightingState(bool isOn)
    {
        // Does nothing when the state is unchanged, so repeated calls do not rescan every light.
        if (isOn != _caldedorLightingState)
        {
            _caldedorLightingState = isOn;
            UpdateCaldedorLightingState();
        }
    }

    private void UpdateCaldedorLightingState()
    {
        // Searches every loaded scene, so world scene lights are included; with Caldedor lighting
        // on, every light found is disabled.
        foreach (Light sceneLight in FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            // The main light is on only in the main scene, as in EnsureCorrectSceneElements.
            sceneLight.enabled = !_caldedorLightingState && (sceneLight != _mainSceneLight || SceneManager.GetActiveScene() == _mainScene);
        }
    }

    private void UpdateLightsUnderstanding()
    {
        List<Light> lights = null;

        // In the main scene only the main light is reported; otherwise the view model collects the
        // world scene's lights, and its main light output is not used.
        if (SceneManager.GetActiveScene() == _mainScene)
        {
            lights = new List<Light> { _mainSceneLight };
        }
        else
        {
            Light mainLight = null;
            _worldSceneVM.FindAllLightsInScene(out lights, out mainLight);
        }

        _graphicsSettingsChangeManager.UpdateLightsCollection(lights);
    }

    public void HideGridScene()
    {
        StartCoroutine(_worldSceneVM.UnloadCurrentWorldScene(null));
        SetWallFloorActiveStates(false);
        SceneManager.SetActiveScene(_mainScene);
        EnsureCorrectSceneElements();
        // EnsureCorrectSceneElements switches the floor collider on in the main scene, so this
        // disable has to follow it to leave the collider off.
        SetFloorColliderActive(false);
        _realtimeReflectionProbe.RenderProbe();
        MinimapManager.Instance.UpdateMapRender();
    }

    public void SetFloorColliderActive(bool active)
    {
        _floorCollider.SetActive(active);
    }

    private void Awake()
    {
        Initialise();
    }

    private void OnDestroy()
    {
        // Detaches the model-load handler and empties the graphics settings light list so neither
        // keeps referring to this destroyed room.
        ApplicationManager.Instance.OnModelLoaded = null;
        if (_graphicsSettingsChangeManager != null)
        {
            _graphicsSettingsChangeManager.UpdateLightsCollection(null);
        }
    }
}

/// <summary>
/// One room size step: Width sets wall length, bounds and floor scale, ModelDiameter is the size a
/// model must exceed to select it, and Height sets the collider and navigation bounds.
/// </summary>
[System.Serializable]
public class GridSizeOptions
{
    public float Width;
    public float ModelDiameter;
    public float Height;

    public GridSizeOptions(float width, float diameter, float height)
    {
        Width = width;
        ModelDiameter = diameter;
        Height = height;
    }
}
