/*
 * Shows a panel of tool buttons that equip a tool from the Toolbox. Which buttons are visible
 * follows the Toolbox's equip state. The panel registers with StepTracker as a step monitor, so
 * each step load in author mode closes it and removes any equipped tool. Every show or hide in VR
 * first moves the panel to the GuidesUI spawn position and hides any tooltip. Button listeners are
 * added in Awake; the step and equip subscriptions are made in Start and removed in OnDestroy.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using Tallafen.Guides.Utility;

namespace Tallafen.Guides.UI
{
    public class GuideToolPanel : MonoBehaviour, IStepMonitor
    {
        /// <summary>
        /// Static instance of the GuideToolPanel - provides references to key functions externally.
        /// </summary>
        public static GuideToolPanel Instance { get; private set; }

        [SerializeField] private Toolbox _toolbox;
        [SerializeField] private GameObject _toolPanelObj = null;
        public bool IsActive { get { return _toolPanelObj.activeSelf; } }

        [SerializeField] private Vector3 _defaultPosition;
        
        [Header("Panel Buttons")]
        [SerializeField] private Button _closeButton;

        [Header("Tool Buttons")]
        [SerializeField] private Button _unequipButton;
        [SerializeField] private Button _gloveButton;
        [SerializeField] private Button _flatScrewdriverButton;
        [SerializeField] private Button _phillipsScrewdriverButton;
        [SerializeField] private Button _combiWrenchButton;
        [SerializeField] private Button _clothButton;
        [SerializeField] private Button _pliersButton;
        [SerializeField] private Button _pistolGunButton;
        [SerializeField] private Button _adjustableWrenchButton;

        private GuidesManager _guidesManager;
        private GestureManager _gestureManager;

        #region ObserverPattern

        /// <summary>
        /// Called by StepTracker for each loaded step; outside author mode it does nothing.
        /// </summary>
        public void LoadAStep(Guid stepId)
        {
            if (_guidesManager.IsAuthorMode)
            {
                SetToolPanelActive(false);
                // When moving to a new step, remove any previously equipped tools
                Toolbox.Instance.RemoveEquippedTool();
            }
        }

        /// <summary>
        /// Nothing needs undoing on unload, but the IStepMonitor interface requires the method.
        /// </summary>
        public void UnloadAStep(Guid stepId) { }

        #endregion

        public void SetToolPanelActive(bool active)
        {
            if (PlatformHandler.IsVR)
            {
                // In VR the panel moves to the shared spawn point on both show and hide.
                _toolPanelObj.transform.position = GuidesUI.Instance.PanelSpawnPosition;
            }
            _toolPanelObj.SetActive(active);
            TooltipHandler.HideTooltip();
        }

        private void ToolButtonPressed(GuidesTool toolType)
        {
            // Tool buttons equip only in VR; on other platforms a press does nothing here.
            if (PlatformHandler.IsVR)
            {
                _toolbox.EquipTool(toolType);
            }
        }

        private void OnEquipStateChanged()
        {
            // Unequip is visible only while a tool is equipped, and each tool button hides only
            // while its own tool is equipped. For example, with Pliers equipped, Unequip and every
            // tool button except Pliers are visible.
            _unequipButton.gameObject.SetActive(_toolbox.EquippedTool != null);
            _flatScrewdriverButton.gameObject.SetActive(_toolbox.EquippedTool == null || _toolbox.EquippedTool.ToolType != GuidesTool.FlatScrewdriver);
            _combiWrenchButton.gameObject.SetActive(_toolbox.EquippedTool == null || _toolbox.EquippedTool.ToolType != GuidesTool.Combiwrench);
            _phillipsScrewdriverButton.gameObject.SetActive(_toolbox.EquippedTool == null || _toolbox.EquippedTool.ToolType != GuidesTool.PhillipsScrewdriver);
            _clothButton.gameObject.SetActive(_toolbox.EquippedTool == null || _toolbox.EquippedTool.ToolType != GuidesTool.Cloth);
            _pliersButton.gameObject.SetActive(_toolbox.EquippedTool == null || _toolbox.EquippedTool.ToolType != GuidesTool.Pliers);
            _pistolGunButton.gameObject.SetActive(_toolbox.EquippedTool == null || _toolbox.EquippedTool.ToolType != GuidesTool.PistolGun);
            _adjustableWrenchButton.gameObject.SetActive(_toolbox.EquippedTool == null || _toolbox.EquippedTool.ToolType != GuidesTool.AdjustableWrench);
        }

        private void AddButtonListeners()
        {
            // Closing goes through SetToolPanelActive, so VR repositioning and tooltip hiding
            // still happen.
            _closeButton.onClick.AddListener(() => SetToolPanelActive(false));
            // Unequipping calls the Toolbox directly, on any platform.
            _unequipButton.onClick.AddListener(() => _toolbox.RemoveEquippedTool());
            _flatScrewdriverButton.onClick.AddListener(() => ToolButtonPressed(GuidesTool.FlatScrewdriver));
            _combiWrenchButton.onClick.AddListener(() => ToolButtonPressed(GuidesTool.Combiwrench));
            _phillipsScrewdriverButton.onClick.AddListener(() => ToolButtonPressed(GuidesTool.PhillipsScrewdriver));
            _clothButton.onClick.AddListener(() => ToolButtonPressed(GuidesTool.Cloth));
            _pliersButton.onClick.AddListener(() => ToolButtonPressed(GuidesTool.Pliers));
            _pistolGunButton.onClick.AddListener(() => ToolButtonPressed(GuidesTool.PistolGun));
            _adjustableWrenchButton.onClick.AddListener(() => ToolButtonPressed(GuidesTool.AdjustableWrench));
        }

        private void Awake()
        {
            // The first instance keeps the static reference; later instances still set up their
            // own panel but can't be reached through Instance.
            if (Instance == null)
            {
                Instance = this;
            }   

            // Starts hidden, so the panel appears only through SetToolPanelActive.
            _toolPanelObj.SetActive(false);
            AddButtonListeners();
        }

        // Start is called before the first frame update
        private void Start()
        {
            _guidesManager = GuidesManager.Instance;
            // Registering with StepTracker is what makes LoadAStep run on step changes.
            StepTracker.Instance.StartMonitoring(this);

            _gestureManager = GestureManager.Instance;

            _toolbox.EquipStateChanged += OnEquipStateChanged;
            // Called once directly so the buttons match the Toolbox before any change event fires.
            OnEquipStateChanged();
        }

        private void OnDestroy()
        {
            // Both subscriptions are removed so StepTracker and the Toolbox keep no reference to a
            // destroyed panel.
            StepTracker.Instance.StopMonitoring(this);
            _toolbox.EquipStateChanged -= OnEquipStateChanged;
        }
    }
}
