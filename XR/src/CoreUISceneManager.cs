/*
 * Sets up the core UI scene. Start shows a blocking image and calls Initialise on each serialized
 * panel and manager in a fixed order. It then registers the metadata panel with ApplicationManager
 * and minimises it. When _progressToStartUp is set, the interaction menu's readiness triggers
 * ProgressToStartUp, which keeps the listed objects alive across the load and opens the named
 * start-up scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class CoreUISceneManager : MonoBehaviour
{
    [SerializeField]
    private InteractionMenuManager _interactionMenuManager = null;
    [SerializeField]
    private TooltipManagerDesktop _tooltipManager = null;
    [SerializeField]
    private OverlayMenuManager _overlayMenuManager = null;
    [SerializeField]
    private Solrelia.Panels.PanelsManagerInterface _panelsManagerInterface = null;
    [SerializeField]
    private XR.Animation.AnimationManager _animationManager = null;
    [SerializeField]
    private XR.MetaData.MetaDataPanelViewModel _metaDataPanel = null;
    [SerializeField]
    private CT_Swap.SwapMaterialsViewModel _swapMaterialPanel = null;
    [SerializeField]
    private ProductStructurePanel _productStructurePanel = null;
    [SerializeField]
    private SELVOTIA.PMIManager _pmiManager = null;

    /// <summary>
    /// When false, the scene stays loaded and no OnReady callback is registered.
    /// </summary>
    [SerializeField]
    private bool _progressToStartUp = false;
    [SerializeField]
    private string _startUpSceneName = string.Empty;
    /// <summary>
    /// Must be non-null when _progressToStartUp is set, because ProgressToStartUp iterates over it.
    /// </summary>
    [SerializeField]
    private List<GameObject> _objectsToKeep = null;
    [SerializeField]
    private GameObject _blockingImage = null;

    private void Start()
    {
        // The image is activated here and not deactivated anywhere in this class.
        _blockingImage.SetActive(true);

        _panelsManagerInterface.Initialise();
        _tooltipManager.Initialise();
        _overlayMenuManager.Initialise();
        _animationManager.Initialise();
        _swapMaterialPanel.Initialise();
        _metaDataPanel.Initialise();
        _productStructurePanel.Initialise();
        _pmiManager.Initialise();

        // The panel is registered before MetaDataDisplay is used on the next line.
        ApplicationManager.Instance.SetMetaDataPanel(_metaDataPanel);
        ApplicationManager.Instance.MetaDataDisplay.MinimisePanel();

        if (_progressToStartUp)
        {
            _interactionMenuManager.OnReady = () =>
            {
                ProgressToStartUp();
            };
        }
    }

    private void ProgressToStartUp()
    {
        // Marking these objects DontDestroyOnLoad before LoadScene keeps them when the single-mode
        // load unloads this scene.
        foreach (GameObject objToKeep in _objectsToKeep)
        {
            DontDestroyOnLoad(objToKeep);
        }

        SceneManager.LoadScene(_startUpSceneName);
    }
}
