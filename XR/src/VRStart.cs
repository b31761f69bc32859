using Tallafen.Guides;
using Tallafen.ProductionLayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SELVOTIA;
using UnityEngine;
using UnityEngine.SceneManagement;
using Solrelia.SwapMaterial;
using Solrelia.Minimap;
using XR;
using XR.Animation;
using XR.CADLoad;
using XR.CADModel;
using XR.External;
using XR.General;
using XR.MetaData;
using XR.RoomTransition;
using XR.Utility;
using XR.Visualize;

/// <summary>
/// The <see cref="VRStart"/> class provides the entry point to the <c>X.MetaData</c> application.
/// </summary>
/// <seealso cref="UnityEngine.MonoBehaviour" />
public class VRStart : MonoBehaviour
{
    #region Serialized Fields
    /// <summary>
    /// The View Model for the Meta-data panel.
    /// </summary>
    [SerializeField, Tooltip("The View Model for the Meta-data panel.")]
    private MetaDataManager dataPanelManager;
    
    /// <summary>
    /// The Transform that will act as the model root point.
    /// </summary>
    [SerializeField]
    private Transform modelContainer;
    
    /// <summary>
    /// The CAD Model View Model.
    /// </summary>
    [SerializeField, Tooltip("The CAD Model View Model.")]
    private CADModelViewModel modelVM;

    [SerializeField]
    private TransitionManager transitionManager;
    
    [SerializeField]
    private WorldSceneViewModel worldSceneVM;
    #endregion
    
    #region Private Fields
    [SerializeField]
    private HideShowManager _hideShowManager;
    private enum ViewType
    {
        GetModels,
        SelectModel,
        LoadModel,
        ErrorView,
        Visualization,
        Snapshots,
        Layout,
        FactoryLayout,
        DesignReview,
        PanoramicImages
    }
    private ViewType _view = ViewType.SelectModel;
    private TooltipViewModel laserTooltipVM;
    private IErrorDisplay _errorDisplay;
    private GameObject[] _experienceRoot;
    private GazeManagerDesktop _gazeManager;
    private bool _hasHideShowEvents;
    private bool _isLoadingGuide;
    private string _loadedExperienceScene;
    private string _guideFile;
    private IModelSelection _selectModelVM;

    private CADFile _file; // to be used when the data for a panoramic image
                           // is not to be loaded alongside current file
    private SwapMaterialManager _swapMaterialManager;
    #endregion

    /// <summary>
    /// Gets the singleton instance of this class.
    /// </summary>
    /// <value>The instance.</value>
    public static VRStart Instance { get; private set; }

    /// <summary>
    /// The world scene view model assigned in the inspector. Other code reaches it through the
    /// singleton, for example when leaving a panorama.
    /// </summary>
    public WorldSceneViewModel WorldSceneVM
    {
        get
        {
            return worldSceneVM;
        }
    }
    
    /// <summary>
    /// True from the moment a Guide experience is chosen until the guide scene has been told to
    /// load its guide. The licence check is skipped while it is set.
    /// </summary>
    public bool IsLoadingGuide
    {
        get { return _isLoadingGuide; }
    }
    
    /// <summary>
    /// Subscribes or unsubscribes the hide and show gesture handlers. The flag makes both
    /// directions idempotent, so repeated calls with the same value never add a handler twice or
    /// remove one that was never added.
    /// </summary>
    public void SetHideShow(bool isAvailable)
    {
        if (isAvailable)
        {
            // Already subscribed. A second += would make each button press hide or show twice.
            if (_hasHideShowEvents) return;

            _hasHideShowEvents = true;
            BaseGestureManager.Instance.HideButtonPressed += HideComponent;
            BaseGestureManager.Instance.ShowButtonPressed += ApplicationManager.Instance.ComponentShow;
            BaseGestureManager.Instance.ShowAllButtonPressed += ApplicationManager.Instance.ComponentShowAll;
            // The show callbacks are plain assignments, not multicast, so they replace whatever
            // was set before.
            ApplicationManager.Instance.OnShowComponent = () =>
            {
                _hideShowManager.Show();
            };
            ApplicationManager.Instance.OnShowAllComponents = () =>
            {
                _hideShowManager.ShowAll();
            };
        }
        else
        {
            if (_hasHideShowEvents)
            {
                _hasHideShowEvents = false;
                BaseGestureManager.Instance.HideButtonPressed -= HideComponent;
                BaseGestureManager.Instance.ShowButtonPressed -= ApplicationManager.Instance.ComponentShow;
                BaseGestureManager.Instance.ShowAllButtonPressed -= ApplicationManager.Instance.ComponentShowAll;
                // The callbacks are nulled here rather than unsubscribed because they were
                // assigned with =.
                ApplicationManager.Instance.OnShowComponent = null;
                ApplicationManager.Instance.OnShowAllComponents = null;
            }
        }
    }

    /// <summary>
    /// Clears the current file and fades the view out. The home scene is loaded after 0.2 seconds,
    /// which gives the fade canvas time to show first.
    /// </summary>
    private void ExitViewer()
    {
        ApplicationManager.Instance.SetCurrentBaseCADFile(null);
        BaseGazeManager.Instance.SetFadeCanvasState(true);
        Invoke(nameof(LoadHomeScene), 0.2f);
    }

    /// <summary>
    /// Hides the part under gaze. Only objects named with the MESH_ prefix count, and their parent
    /// is the object that is hidden.
    /// </summary>
    private void HideComponent()
    {
        // IsOnHologram is checked first, so FocusedObject is only read while something is focused.
        if(_gazeManager.IsOnHologram && _gazeManager.FocusedObject.name.StartsWith("MESH_"))
        {           
            _hideShowManager.Hide(_gazeManager.FocusedObject.transform.parent.gameObject);
            // The tooltip still describes the hidden part, so it is removed as well.
            ModelGazeExit();
        }
    }
    
    private void InitialPositioning()
    {
        modelVM.gameObject.SetActive(true);
    }

    private void Isolate()
    {
    }

    private void LoadHomeScene()
    {
        // Requires a KeepLoadedBehaviour on this object or one of its parents, otherwise the call
        // fails on null.
        this.GetComponentInParent<KeepLoadedBehaviour>().Unload();
        ApplicationManager.Instance.Home();
    }

    /// <summary>
    /// Handles a model selection. It tears down the previous model and experience, picks the view
    /// from the experience, then hands off to MonitorModelLoad. A null experience means plain
    /// visualisation, unless the file carries a panorama.
    /// </summary>
    private void LoadModel(CADFile file, Experience experience, bool enableGrab = true,
        Action<Transform> onCompleteAction = null)
    {
        // The rulers belong to the old model, so they are cleared before anything else is reset.
        MeasurementBehaviour.Instance.ForceClearAllRulers();
        
        ApplicationManager.Instance.SetCurrentBaseCADFile(file);
        
        // Stop the model from loading
        if (!BaseLoadManager.Instance.IsComplete)
        {
            BaseLoadManager.Instance.CancelLoad();
        }
        
        // Marks the view as loading while teardown runs. The catch block replaces this with
        // ErrorView if anything throws.
        _view = ViewType.LoadModel;

        try
        {
            // Unload any experience scenes that have already been loaded (assuming there are some).
            if (!string.IsNullOrEmpty(_loadedExperienceScene))
            {
                // The unload is started but not awaited, so the old scene may still exist briefly
                // while the new load begins.
                SceneManager.UnloadSceneAsync(_loadedExperienceScene);
                _loadedExperienceScene = null;
            }
            
            dataPanelManager.Close();
            
            modelVM.Clear();
            AssemblyDictionary.Instance.Clear();
            
            AssemblyManager.Instance.Clear();
            
            BaseLoadManager.Instance.Clear();
            
            _hideShowManager.Reset();
            modelVM.ResetTransform();
            BaseAnimationManager.Instance.ClearAnimationPanels();
            PMIManager.Instance.ClearPMIPanels();
            modelContainer.RemoveContents();
            
            // This is the default view
            _view = ViewType.Visualization;

            _isLoadingGuide = false;
            if (experience != null)
            {
                ExperienceData.ModelId = file.Id;
                // Both this assignment and the ones below wrap the experience in new Experience,
                // which is then mutated. The mutations, such as File below, stay on the new
                // object.
                ExperienceData.Experience = new Experience(experience);
                ExperienceData.HonourHeightOffset = InteractionMenuManager.Instance.SelectModelViewModel.UseLayoutHeightOffset;
                // A guide runs on top of the file's production layout. The guide file name is
                // kept, and the experience is switched to the first ProductionLayout entry. If
                // none exists, the Guide experience stays and the switch below only logs a
                // warning.
                if (ExperienceData.Experience.Type == "Guide")
                {
                    _guideFile = ExperienceData.Experience.File;
                    _isLoadingGuide = true;
                    for (var i = 0; i < file.Experiences.Length; i++)
                    {
                        if (file.Experiences[i].Type == "ProductionLayout")
                        {
                            ExperienceData.Experience = new Experience(file.Experiences[i]);
                            // The layout is loaded by name, so File is set to Name.
                            ExperienceData.Experience.File = ExperienceData.Experience.Name;
                            break;
                        }
                    }
                }

                // Type takes priority. Name is used only when Type is null or empty, which lets
                // older entries named "Snapshots" still match.
                switch (string.IsNullOrEmpty(ExperienceData.Experience.Type) ? ExperienceData.Experience.Name : ExperienceData.Experience.Type)
                {
                    case "Snapshot":
                    case "Snapshots":
                        _view = ViewType.Snapshots;
                        break;

                    case "ProductionLayout":
                    case "FactoryLayout":
                        _view = ViewType.FactoryLayout;
                        break;

                    case "PanoramicImages":
                        _view = ViewType.PanoramicImages;
                        break;

                    case "DesignReview":
                        _view = ViewType.DesignReview;
                        break;

                    default:
                        // The view stays Visualization, so an unknown experience falls back to the
                        // plain model view.
                        Debug.LogWarning("Unrecognised experience: " + (string.IsNullOrEmpty(ExperienceData.Experience.Type) ? ExperienceData.Experience.Name : ExperienceData.Experience.Type));
                        break;
                }
            }
            else
            {
                ExperienceData.ModelId = file.Id;
                {
                    ExperienceData.Experience = null;

                    if (file.Experiences != null)
                    {
                        // Every experience is scanned and later matches overwrite earlier ones. If
                        // both a shrinkwrap and a panorama exist, the last one in the array wins
                        // ExperienceData.Experience, while any panorama still sets the view.
                        foreach (Experience tallafen in file.Experiences)
                        {
                            if (tallafen.Name == "Shrinkwrap" || tallafen.Name == "ShrinkWrap")
                            {
                                ExperienceData.Experience = new Experience(tallafen);
                            }
                            if (tallafen.Type == "PanoramicImages")
                            {
                                _view = ViewType.PanoramicImages;
                                ExperienceData.Experience = new Experience(tallafen);
                            }
                        }
                    }
                }
            }

            // The licence check and the actual load happen asynchronously in this coroutine.
            // Exceptions thrown there are not caught by this try block.
            StartCoroutine(MonitorModelLoad(file));
        }
        catch (Exception e)
        {
            // Stop the load animation
            ApplicationManager.Instance.ProgressIndicator.SetProgress(1, true);
            // Only exceptions from the synchronous teardown above reach this point. The progress
            // value 1 stops the load animation.
            _errorDisplay.ShowError(file.Name, "Failed to download file:\n" + e.Message);
            _view = ViewType.ErrorView;
        }
    }

    /// <summary>
    /// Mesh nodes get a richer tooltip built from the node itself. Any other handler only supplies
    /// a name.
    /// </summary>
    private  void  ModelGazeEnter(IGazeEnterExitHandler gazeHandler)
    {
        if (gazeHandler is MeshNodeViewModel mnvm)
        {
            laserTooltipVM.ShowTooltipForMNVM(mnvm);
        }
        else
        {
            laserTooltipVM.ShowTooltip(gazeHandler.GetName());
        }
    }

    private void ModelGazeExit()
    {
        laserTooltipVM.HideTooltip();
    }

    /// <summary>
    /// The modes are checked in a fixed order: hide, then swap material, then show info. If several
    /// are active at once, only the first one applies.
    /// </summary>
    private void ModelSelect(Transform item)
    {
        // If the 'Select to Hide' mode is active then hide the component.
        if (ApplicationManager.Instance.IsSelectToHide)
        {
            _hideShowManager.Hide(item.gameObject);
            ModelGazeExit();
            return;
        }
        
        // If the 'swap material' mode is active, then swap the component.
        if (ApplicationManager.Instance.IsSwapMaterialMode)
        {
            _swapMaterialManager.SelectComponent(item);
            return;
        }
        
        // If the 'show info' mode is active, then show the metadata for the model
        if (ApplicationManager.Instance.IsShowInfoMode)
        {
            // The metadata request is keyed by the selected object's name plus the id of the file
            // that owns it.
            string instance = item.name;
            
            // In a layout, the owning file is resolved from the nearest scenery assembly, then the
            // nearest component instance, then the assembly id. The base CAD file id is used last.
            if (LayoutBehaviour.Instance != null)
            {
                SceneryAssembly sceneryAssembly = item.GetComponentInParent<SceneryAssembly>();
                if (sceneryAssembly != null)
                {
                    ShowMetaData(true, sceneryAssembly.CadFile.Id, instance);
                    return;
                }

                ComponentInstance componentInstance = item.GetComponentInParent<ComponentInstance>();
                if (componentInstance != null)
                {
                    ShowMetaData(true, componentInstance.ModelId, instance);
                    return;
                }

                // Guid.Empty means no assembly id is set, so the base file is used instead.
                if (AssemblyManager.Instance.Id != Guid.Empty)
                {
                    ShowMetaData(true, AssemblyManager.Instance.Id, instance);
                    return;
                }

                ShowMetaData(true, ApplicationManager.Instance.CurrentBaseCADFile.Id, instance);
            }
            else if (AssemblyManager.Instance != null && AssemblyManager.Instance.Id != Guid.Empty)
            {
                ShowMetaData(true, AssemblyManager.Instance.Id, instance);
            }
            else
            {
                ShowMetaData(true, ApplicationManager.Instance.CurrentBaseCADFile.Id, instance);
            }
        }
    }

    /// <summary>
    /// Checks the licence, loads the CAD file, and then starts the experience that matches _view.
    /// On any failure it shows an error, sets ErrorView and re-enables the model menu.
    /// </summary>
    private IEnumerator MonitorModelLoad(CADFile file)
    {
        // Check the licenses.
        if (_view == ViewType.Layout || _view == ViewType.Snapshots || _view == ViewType.FactoryLayout ||
            _view == ViewType.DesignReview || _view == ViewType.Visualization)
        {
            // This initial value is a default. Every view in the list above is mapped explicitly
            // by the switch below.
            var feature = EFeatureType.ProductBuild;
            switch (_view)
            {
                case ViewType.Snapshots:
                    feature = EFeatureType.ProductBuild;
                    break;
                case ViewType.Layout:
                    feature = EFeatureType.ProductionLayout;
                    break;
                case ViewType.FactoryLayout:
                    feature = EFeatureType.FactoryLayout;
                    break;
                case ViewType.DesignReview:
                    feature = EFeatureType.DesignReview;
                    break;
                case ViewType.Visualization:
                    feature = EFeatureType.Visualization;
                    break;
            }

            var skipLicenseCheck = false;
            if (_isLoadingGuide)
            {
                skipLicenseCheck = true;
            }

            if (!skipLicenseCheck)
            {
                InteractionMenuManager.Instance.ProgressIndicatorInterface.ShowProgress("Checking for License...");
                InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(0);
                // CheckFeatureLicense runs as a nested coroutine. IsValid and Error are read only
                // after it has finished.
                yield return StartCoroutine(BaseLicensingManager.Instance.CheckFeatureLicense(feature));
                if (!BaseLicensingManager.Instance.IsValid)
                {
                    _errorDisplay.ShowError("Experience License Check", BaseLicensingManager.Instance.Error);
                    // The error is cleared so it does not leak into the next check.
                    BaseLicensingManager.Instance.ClearError();
                    _view = ViewType.ErrorView;
                    _selectModelVM.EnableMenu();
                    InteractionMenuManager.Instance.ProgressIndicatorInterface.SetProgress(1, true);
                    yield break;
                }
            }
        }

        yield return StartCoroutine(LoadLicensedModel(file));
    }

    /// <summary>
    /// The rest of MonitorModelLoad, run once its licence check has passed (or the view needs none):
    /// loads the CAD file and starts the experience that matches _view.
    /// </summary>
    private IEnumerator LoadLicensedModel(CADFile file)
    {
        // Handle PanoramicImages
        if (_view == ViewType.PanoramicImages)
        {
            // StartExperience reads the panorama package from _file, so _file must be set before
            // the call.
            _file = file;
            // Panoramas skip the CAD load entirely.
            yield return StartCoroutine(StartExperience("ExperiencePanorama", false, true));
            yield break;
        }

        var hasLoaded = false;
        // The second argument to ManageAsync is passed as false.
        Task<LoadManagerResult> loadTask = BaseLoadManager.Instance.ManageAsync(file, false);

        // The task is polled once per frame, so the coroutine yields without blocking the main
        // thread.
        yield return new WaitUntil(() => loadTask.IsCompleted);
        ApplicationManager.Instance.ProgressIndicator.SetProgress(1, true);

        if (!loadTask.IsCompletedSuccessfully || loadTask.Result.IsError)
        {
            _errorDisplay.ShowError("Model Load", loadTask.IsCompletedSuccessfully
                ? loadTask.Result.Error
                : (loadTask.Exception != null ? loadTask.Exception.GetBaseException().Message : "The model load was cancelled."));
            _view = ViewType.ErrorView;
            _selectModelVM.EnableMenu();
        }
        else
        {
            hasLoaded = true;
        }

        if (hasLoaded)
        {
            if (file.BaseModelCADFile == null)
            {
                // Only a file with no base model is reported back to the selection menu.
                _selectModelVM.SelectedModelLoaded(file);
            }
            
            // Layout-style views keep the model at a fixed origin, and hide and show is disabled
            // for them. The two flags are exact opposites across the views.
            ApplicationManager.Instance.SetFixedModelOrigin(_view == ViewType.Layout || _view == ViewType.FactoryLayout || _view == ViewType.DesignReview);
            
            SetHideShow(_view != ViewType.Layout && _view != ViewType.FactoryLayout &&
                        _view != ViewType.DesignReview);

            ApplicationManager.Instance.ModelLoaded(file.Diameter);
            
            BaseLoadManager.Instance.SetModelLayers(AssemblyManager.Instance.Root.transform);

            // Start the appropriate experience
            Debug.Log("Starting experience: " + _view.ToString());
            switch (_view)
            {
                case ViewType.Visualization:
                    modelVM.ShowModel();
                    // Rotation is reset before reparenting so that the axis rotation below is
                    // applied to a clean container rather than added to the old one.
                    modelContainer.localRotation = Quaternion.identity;
                    AssemblyManager.Instance.Top();
                    // The false argument to SetParent keeps the local transform rather than the
                    // world pose.
                    AssemblyManager.Instance.Root.transform.SetParent(modelContainer, false);
                    modelContainer.localRotation = AssemblyManager.Instance.AxisRotation;
                    _swapMaterialManager.Reset();
                    
                    ApplicationManager.Instance.SetAnimationAvailable(false);
                    ApplicationManager.Instance.SetShrinkwrapAvailable(false);
                    ApplicationManager.Instance.SetProductStructureViewAvailable(true);

                    MinimapManager.Instance.SetMinimapAvailability(false);
                    _swapMaterialManager.AddModelReferences(AssemblyManager.Instance.RootNode.transform, file.Id);

                    if (transitionManager != null && ApplicationManager.Instance.IsTransitionMode)
                    {
                        TransitionInterfaceManager.Instance.ResetInnerOuterLimits();
                        transitionManager.Initialise(AssemblyManager.Instance.RootNode.RendererBounds, AssemblyManager.Instance.Root);
                        // Waits one frame so the transition setup takes effect before the
                        // experiences below are applied.
                        yield return new WaitForEndOfFrame();
                    }
                    // This block only runs when no shrinkwrap or panorama experience was picked in
                    // LoadModel. Animation, material and PMI experiences are grouped by Type
                    // before use.
                    if (ExperienceData.Experience == null && file.Experiences != null && file.Experiences.Length > 0)
                    {
                        var hasAnimation = false;
                        var anims = new List<Experience>();
                        var hasMaterialConfigurations = false;
                        var materials = new List<Experience>();
                        var hasPMI = false;
                        var pmis = new List<Experience>();
                        foreach (var experience in file.Experiences)
                        {
                            switch (experience.Type)
                            {
                                case "Animation":
                                    hasAnimation = true;
                                    anims.Add(experience);
                                    break;
                                case "MaterialConfiguration":
                                    hasMaterialConfigurations = true;
                                    materials.Add(experience);
                                    break;
                                case "PMI":
                                    hasPMI = true;
                                    pmis.Add(experience);
                                    break;
                            }
                        }

                        if (hasAnimation)
                        {
                            BaseAnimationManager.Instance.ManageNewAnimationExperience(-1, AssemblyManager.Instance.Root.transform, file, anims);
                        }
                        else
                        {
                            ApplicationManager.Instance.SetAnimationAvailable(false);
                        }

                        if (hasMaterialConfigurations)
                        {
                            SwapMaterialManager.Instance.ManageMaterialConfigurationExperiences(file.Id, materials, file.ModifiedDate);
                        }

                        if (hasPMI)
                        {
                            PMIManager.Instance.ManageNewPMIExperience(-1, AssemblyManager.Instance.Root.transform, file, pmis);
                        }
                        else
                        {
                            ApplicationManager.Instance.SetPMIAvailable(false);
                        }
                    }
                    // The shrinkwrap menu option is enabled only after its scene has finished
                    // loading.
                    if (ExperienceData.Experience != null)
                    {
                        if (ExperienceData.Experience.Name == "Shrinkwrap" || ExperienceData.Experience.Name == "ShrinkWrap")
                        {
                            yield return StartCoroutine(StartExperience("ExperienceShrinkwrap", true));
                            ApplicationManager.Instance.SetShrinkwrapAvailable(true);
                        }
                        else
                        {
                            ApplicationManager.Instance.SetShrinkwrapAvailable(false);
                        }
                    }
                    else
                    {
                        ApplicationManager.Instance.SetShrinkwrapAvailable(false);
                    }
                    InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode
                        .SingleUserVisualisation);
                    break;

                case ViewType.Snapshots:
                    yield return StartCoroutine(StartExperience("ExperienceSnapshots"));
                    break;

                case ViewType.Layout:
                case ViewType.FactoryLayout:
                case ViewType.DesignReview:
                    yield return StartCoroutine(StartExperience("ExperienceLayout"));
                    // The guide scene needs the layout to be fully loaded, so the code waits for
                    // HasLayoutLoaded and then for the GuidesManager singleton to appear.
                    if (_isLoadingGuide)
                    {
                        // This wait never ends if the layout never reports HasLayoutLoaded.
                        yield return new WaitUntil(() => ProductionLayoutManager.Instance.HasLayoutLoaded);
                        SceneManager.LoadSceneAsync("ExperienceGuides", LoadSceneMode.Additive);
                        yield return new WaitUntil(() => GuidesManager.Instance != null);
                        GuidesManager.Instance.LoadGuide(file.Guide);
                        _isLoadingGuide = false;
                    }
                    _swapMaterialManager.Reset();
                    _swapMaterialManager.AddModelReferences(AssemblyManager.Instance.RootNode.transform, file.Id);
                    if (file.Experiences != null && file.Experiences.Length > 0)
                    {
                        var hasMaterialConfigurations = false;
                        var materials = new List<Experience>();
                        foreach (var experience in file.Experiences)
                        {
                            switch (experience.Type)
                            {
                                case "MaterialConfiguration":
                                    hasMaterialConfigurations = true;
                                    materials.Add(experience);
                                    break;
                            }
                        }
                        if (hasMaterialConfigurations)
                        {
                            SwapMaterialManager.Instance.ManageMaterialConfigurationExperiences(file.Id, materials, file.ModifiedDate);
                        }
                    }
                    break;

                // PanoramicImages already returned before the load step, so this branch only runs
                // if _view is changed somewhere else.
                case ViewType.PanoramicImages:
                    yield return StartCoroutine(StartExperience("ExperiencePanorama", false, true));
                    break;

                default:
                    _errorDisplay.ShowError("Model Load", "The selected experience is not supported");
                    _view = ViewType.ErrorView;
                    _selectModelVM.EnableMenu();
                    break;
            }
            MinimapManager.Instance.UpdateMapRender();
        }
    }

    private IEnumerator MonitorStart()
    {
        // Waits one frame so the world scene view model has a chance to start loading before
        // IsLoadingScene is read.
        yield return null;
        
        yield return new WaitWhile(() => worldSceneVM.IsLoadingScene);

        if (worldSceneVM.IsError)
        {
            // When the world scene fails, closing the error leaves the viewer instead of returning
            // to selection.
            _errorDisplay.SetCloseAction(ExitViewer);
            _errorDisplay.ShowError("World Scene", "A valid scene could not be loaded.");
        }
    }

    private void ResetScale()
    {
        modelVM.ResetScale();
    }

    private void SetViewDirection(ViewDirection direction)
    {
        modelVM.SetView(direction);
    }

    private void ShowMetaData(bool isShowing, Guid id, string instance)
    {
        if (isShowing)
        {
            // The data is fetched lazily through the delegate, so the panel decides when to
            // request it.
            dataPanelManager.ShowData(instance, () =>
            {
                return Managers.Get<FileCacheManager>().RequestItemDataAsync(id, instance);
            });
        }
        else
        {
            dataPanelManager.Close();
        }
    }

    /// <summary>
    /// Returns to model selection by unloading the experience scene, destroying its root objects,
    /// clearing all model state and showing the menu.
    /// </summary>
    private void ShowModelSelection()
    {
        BaseAnimationManager.Instance.ClearAnimationPanels();
        PMIManager.Instance.ClearPMIPanels();
        MinimapManager.Instance.SetMinimapAvailability(false);

        if (!string.IsNullOrEmpty(_loadedExperienceScene))
        {
            if (_loadedExperienceScene.Equals("ExperiencePanorama"))
            {
                // Leaving a panorama restores the world scene that was loaded last.
                Instance.WorldSceneVM.SetCurrentWorldScene(WorldSceneManager.Instance.GetLastLoadedWorldScene());
            }
            // The scene is unloaded only if it is actually loaded. Experience roots marked with
            // KeepLoadedBehaviour are destroyed explicitly below.
            Scene scene = SceneManager.GetSceneByName(_loadedExperienceScene);
            if (scene.IsValid() && scene.isLoaded)
            {
                SceneManager.UnloadSceneAsync(_loadedExperienceScene);
            }

            if (_experienceRoot != null)
            {
                for (var i = 0; i < _experienceRoot.Length; i++)
                {
                    if(_experienceRoot[i] != null)
                    {
                        Destroy(_experienceRoot[i]);
                    }
                }
            }

            _loadedExperienceScene = null;
        }

        modelContainer.RemoveContents();
        modelVM.ResetTransform();

        AssemblyManager.Instance.Clear();
        AssemblyDictionary.Instance.Clear();
        
        dataPanelManager.Close();

        modelVM.Clear();
        ApplicationManager.Instance.SetCurrentBaseCADFile(null);
        _selectModelVM.Show();
        _view = ViewType.SelectModel;
    }

    /// <summary>
    /// Additively loads an experience scene and marks its roots as kept loaded. For a panorama it
    /// starts the download from the cached package, so _file must already be set.
    /// </summary>
    private IEnumerator StartExperience(string experienceScene, bool isVisualisation = false, bool isPanoramic = false)
    {
        modelContainer.localRotation = Quaternion.identity;

        if (isPanoramic)
        {
            ApplicationManager.Instance.IsInPanoramic = true;
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.PanoramicImages);
        }

        if (!isVisualisation && !isPanoramic)
        {
            modelVM.ShowModel();
            AssemblyManager.Instance.Top();

            // Assumes that, after Top, the assembly has at least one child with a
            // MeshNodeViewModel component.
            Transform modelNode = AssemblyManager.Instance.GetChildren()[0];
            MeshNodeViewModel mnvm = modelNode.GetComponent<MeshNodeViewModel>();
            
            mnvm.SetParent(modelContainer, true);

            if (!ApplicationManager.Instance.IsFixedOrigin)
            {
                // Without a fixed origin, the model is centred on the container. CentreR is scaled
                // by the x scale only, which assumes uniform scale. For example, CentreR (1,0,2)
                // at scale 0.5 gives the position (-0.5,0,-1).
                modelNode.localPosition = -mnvm.CentreR * modelNode.localScale.x;
            }
            else
            {
                modelNode.localPosition = Vector3.zero;
            }


            modelContainer.localRotation = AssemblyManager.Instance.AxisRotation;

            InteractionMenuManager.Instance.SetInteractionMenuMode(_view == ViewType.Layout ||
                                                                   _view == ViewType.FactoryLayout ||
                                                                   _view == ViewType.DesignReview
                ? InteractionMenuMode.SingleUserLayouts
                : InteractionMenuMode.SingleUserVisualisation);
        }

        // ModelRoot is set before the scene loads, so the experience scene can find it on start.
        ApplicationManager.Instance.ModelRoot = modelContainer;
        
        // Load the experience
        var op = SceneManager.LoadSceneAsync(experienceScene, LoadSceneMode.Additive);
        while (!op.isDone)
            yield return null;

        _loadedExperienceScene = experienceScene;

        // One more frame is waited so the new scene's roots exist before they are collected.
        yield return null;

        _experienceRoot = SceneManager.GetSceneByName(experienceScene).GetRootGameObjects();
        foreach (var go in _experienceRoot)
        {
            // removeOnReload is set to false so these roots survive a reload. ShowModelSelection
            // destroys them instead.
            go.AddComponent<KeepLoadedBehaviour>().removeOnReload = false;
        }

        if (isPanoramic)
        {
            // The package path is the cache directory joined with the file's name.
            var packagePath = Path.Combine(Managers.Get<FileCacheManager>().CachePath, _file.Name);

            // start panoramic mananger
            PanoramicDownloadManager downloadManager = PanoramicDownloadManager.Instance;
            downloadManager.PackagePath = packagePath;
            downloadManager.PanoramaPackageFileContainer = _file;
            downloadManager.ForceStart();
        }
    }

    private void UpdateOperationMode()
    {
        Debug.LogError("In UpdateOperationMode, calling GetModels with forceRefresh = false");
        
        var customUrl = ApplicationManager.Instance.CustomUrl;
        if (string.IsNullOrEmpty(customUrl))
        {
            // Used when no custom URL is configured. The same fallback appears in Awake.
            customUrl = "https://xrserver.example";
        }
        WebClientManager.Create(customUrl);
    }

    #region MonoBehaviour Methods

    private void ResetOrientation()
    {
        modelVM.ResetOrientation();
    }

    // Use this for initialization
    private void Awake()
    {
        // The first instance wins. A later instance runs the rest of Awake but does not replace
        // Instance.
        if (Instance == null)
        {
            Instance = this;
        }

        var viewModel = ApplicationManager.Instance;
        _swapMaterialManager = SwapMaterialManager.Instance;
        
        // Make sure that the base app is in the right mode, and register actions.
        viewModel.OperationMode = OperationMode.SingleUser;
        // The order of the actions must match the parameter order of SetActions. The call with no
        // arguments in OnDestroy clears them.
        viewModel.SetActions(UpdateOperationMode, ShowModelSelection, ResetScale, ModelSelect, ModelGazeEnter, ModelGazeExit, SetViewDirection, ShowMetaData, ResetOrientation);

        viewModel.OnSettingsChanged = UpdateOperationMode;
        
        viewModel.OnHideMenu = () =>
        {
            if (_view == ViewType.Visualization)
            {
                modelVM.HideMenu();
            }
        };
        viewModel.OnShowMenu = () =>
        {
            if (_view == ViewType.Visualization)
            {
                modelVM.ShowMenu(true);
            }
            else if (_view == ViewType.Snapshots)
            {
                modelVM.ShowMenu(false);
            }
        };
        viewModel.OnIsolate = () =>
        {
            if (_view == ViewType.Visualization)
            {
                Isolate();
            }
        };

        // The web client is only created if none exists. UpdateOperationMode recreates it whenever
        // the settings change.
        if (WebClientManager.Instance == null)
        {
            var customUrl = viewModel.CustomUrl;
            if (string.IsNullOrEmpty(customUrl))
            {
                customUrl = "https://xrserver.example";
            }
            WebClientManager.Create(customUrl);
        }

        // Cache the tooltip
        laserTooltipVM = viewModel.PointerTooltip;

        BaseAnimationManager.Instance.SetActiveState(true);
    }

    // Unsubscribe when destroyed
    private void OnDestroy()
    {
        var viewModel = ApplicationManager.Instance;
        // Clear all actions
        viewModel.SetActions(null, null, null, null, null, null, null, null, null);

        viewModel.OnSettingsChanged = null;
        viewModel.OnHideMenu = null;
        viewModel.OnShowMenu = null;
        viewModel.OnIsolate = null;

        // _selectModelVM is assigned in Start. If Start never ran, it is still null here.
        _selectModelVM.ModelSelected -= LoadModel;
        _selectModelVM.ExitScene -= ExitViewer;
        viewModel.MediaCaptureManager.ClearCurrentMediaCaptureManagers();
        // Clear the hide/show events for the toolbar buttons
        if (_hasHideShowEvents)
        {
            _hasHideShowEvents = false;
            BaseGestureManager.Instance.HideButtonPressed -= HideComponent;
            BaseGestureManager.Instance.ShowButtonPressed -= viewModel.ComponentShow;
            BaseGestureManager.Instance.ShowAllButtonPressed -= viewModel.ComponentShowAll;
            viewModel.OnShowComponent = null;
            viewModel.OnShowAllComponents = null;
        }

        viewModel.OperationMode = OperationMode.Configuration;
        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.NoInteraction);
        BaseLoadManager.Instance.Clear();
        // Instance is cleared even if another object had set it.
        Instance = null;

    }

    private void Start()
    {
        PlayerManager.Instance.MouseLocked = false;
        _gazeManager = BaseGazeManager.Instance;
        _selectModelVM = ApplicationManager.Instance.ModelSelectionMenu;
        _errorDisplay = ApplicationManager.Instance.ErrorDisplay;
        _selectModelVM.ModelSelected += LoadModel;
        _selectModelVM.ExitScene += ExitViewer;
        modelVM.SetActions(ShowModelSelection);
        // Closing an ordinary error returns the view to SelectModel. MonitorStart may replace this
        // action for world scene errors.
        _errorDisplay.SetCloseAction(() => _view = ViewType.SelectModel);

        // The viewer always opens on the model selection menu.
        ShowModelSelection();
        
        StartCoroutine(MonitorStart());
    }
    #endregion // MonoBehaviour Methods
}
