/*
 * Drives a Unity panel for picking and applying materials. It switches between a home view and
 * preset, custom and configuration sub-panels, fills a row of sample spheres from one of four
 * preset material arrays, and previews the picked material on a renderer. Initialise must run
 * before the other methods, because it caches the sample components and subscribes to menu-mode
 * changes that make the panel available or not; ResetUI calls it for that reason, and DestroyPanel
 * removes the subscription. Resetting materials in the scene is handed to the swap manager, and
 * the swap on/off state to the application manager.
 */
using TMPro;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;

namespace CT_Swap
{
    public class SwapMaterialsViewModel : BasePanelBehaviour
    {
        #region Enums

        /// <summary>
        /// The integer values are what ChangeCustomMenu receives from UI callbacks; None (2) leaves
        /// both custom sub-panels hidden.
        /// </summary>
        public enum CustomMaterialPanelMode
        {
            CustomMaterial = 0,
            CreateMaterial = 1,
            None = 2
        }

        public enum MaterialPanelMode
        {
            None = 0,
            PresetMaterials = 1,
            CustomMaterials = 2,
            CustomConfigurations = 3
        }

        /// <summary>
        /// Stored by ChangeMaterialSelectionMode and only read back here through
        /// GetMaterialSelectionMode.
        /// </summary>
        public enum MaterialSelectionMode
        {
            Selected = 0,
            Default = 1,
            Siblings = 2
        }
        
        /// <summary>
        /// The order matches the int passed to ChangePresetCategory: 0 Metals, 1 NonMetals, 2
        /// Matte, 3 Gloss; None has no array and no tab graphic.
        /// </summary>
        private enum PresetCategory
        {
            Metals = 0,
            NonMetals = 1,
            Matte = 2,
            Gloss = 3,
            None = 4
        }

        #endregion

        #region Editor Fields

        [Header("Swap Materials Specific Fields")]
        [SerializeField] private SwapManagerBase swapManager;
        [SerializeField] private GameObject _materialSphereContainer;
        [SerializeField] private Toggle _materialSwapToggle;
        [SerializeField] private InteractionMenuToggle _interactionMenuToggle;
        /// <summary>
        /// Preview renderer whose shared material shows the current pick.
        /// </summary>
        [SerializeField] private Renderer selectedMaterial;
        /// <summary>
        /// Child i of this transform is the sample sphere that shows material i of the active
        /// preset category.
        /// </summary>
        [SerializeField] private Transform materialContainer;

        [Header("Preset Materials")]
        [SerializeField] private Material[] metals;
        [SerializeField] private Material[] nonMetals;
        [SerializeField] private Material[] matte;
        [SerializeField] private Material[] gloss;
        
        [Header("No Material Text")]
        [SerializeField] private GameObject _noMaterialText;
        
        [Header("Material Text")]
        [SerializeField] private GameObject _materialText;

        [Header("Header Elements")]
        [SerializeField] private GameObject _backButton;
        [SerializeField] private TextMeshProUGUI _headerText;

        [Header("UI Panel Tabs")]
        [SerializeField] private GameObject _mainHeaderButtons;
        [SerializeField] private GameObject _presetMaterialsTabs;
        [SerializeField] private GameObject _customMaterialsTabs;
        [SerializeField] private GameObject _customConfigurationsTabs;

        [Header("UI Panels")]
        [SerializeField] private GameObject _noModePanel;
        [SerializeField] private GameObject _presetMaterialsPanel;
        [SerializeField] private GameObject _customMaterialsPanel;
        [SerializeField] private GameObject _createMaterialsPanel;
        [SerializeField] private GameObject _customConfigurationsPanel;

        [Header("Preset Materials Button Graphics")]
        [SerializeField] private GameObject _nonMetalsOnGraphic;
        [SerializeField] private GameObject _metalsOnGraphic;
        [SerializeField] private GameObject _matteOnGraphic;
        [SerializeField] private GameObject _glossOnGraphic;
        
        [Header("Custom Materials Button Graphics")]
        [SerializeField] private GameObject _customLibraryOnGraphic;
        [SerializeField] private GameObject _createMaterialOnGraphic;
        
        #endregion
        
        #region Private Members
        
        /// <summary>
        /// Starts at None, so a first ChangePresetCategory call with any of the four real
        /// categories gets past its early return and fills the samples.
        /// </summary>
        private PresetCategory _currentPresetCategory = PresetCategory.None;
        /// <summary>
        /// Read by ChangePanelMode to decide which custom sub-panel and tab graphic to show.
        /// </summary>
        private CustomMaterialPanelMode _customMaterialPanelMode = CustomMaterialPanelMode.None;
        private SampleMaterialBehaviour[] _samples;
        /// <summary>
        /// Points at one of the four serialized preset arrays rather than a copy, and keeps its
        /// previous array when no category case matches.
        /// </summary>
        private Material[] _activeMaterials;

        private MaterialPanelMode _materialPanelMode;
        private MaterialSelectionMode _materialSelectionMode;
        private bool _hasInitialised;

        /// <summary>
        /// Set by SelectMaterial, cleared by ResetUI, and exposed through
        /// GetCurrentPaintbrushMaterial.
        /// </summary>
        private Material _currentPaintbrushMaterial;

        /// <summary>
        /// Holds the last key given to EstablishActionGroupLinking.
        /// </summary>
        private string _activeActionKey = string.Empty;

        #endregion

        #region Public Properties

        public MaterialSelectionMode GetMaterialSelectionMode => _materialSelectionMode;
        public Material GetCurrentPaintbrushMaterial => _currentPaintbrushMaterial;

        // There should only ever be one instance of this scene panel
        public static SwapMaterialsViewModel Instance;

        #endregion

        #region Public Functions

        /// <summary>
        /// Updates the current material
        /// </summary>
        /// <param name="material"></param>
        public void UpdateMaterial(Material material)
        {
            // Assigning sharedMaterial puts the asset itself on the preview renderer, without
            // Unity creating a per-renderer material instance.
            selectedMaterial.sharedMaterial = material;
        }
        
        public void ResetUI()
        {
            //reinitialise if needed
            Initialise();

            // Order matters: Initialise has already filled _samples before ChangePresetCategory
            // below indexes into it.
            _currentPaintbrushMaterial = null;
            
            _materialSphereContainer.gameObject.SetActive(false);
            // If NonMetals is already current, the call returns early and the samples keep their
            // materials.
            ChangePresetCategory((int) PresetCategory.NonMetals);
            // Passing None hides whichever custom sub-panel and tab graphic is showing. The next
            // line then sets the field straight to CustomMaterial without activating anything, so
            // the library panel is the one ChangePanelMode shows the next time Custom is opened.
            ChangeCustomMenu((int) CustomMaterialPanelMode.None);
            _customMaterialPanelMode = CustomMaterialPanelMode.CustomMaterial;
            ChangePanelMode(MaterialPanelMode.None);

            // The home view ends with the no-material message shown and the material label hidden.
            if (_materialText != null)
            {
                _materialText.SetActive(false);
            }
            if (_noMaterialText != null)
            {
                _noMaterialText.SetActive(true);
            }
        }
        
        /// <summary>
        /// Changes the current preset material category
        /// </summary>
        /// <param name="category"></param>
        public void ChangePresetCategory(int category)
        {
            // Choosing the same category again does nothing, so the tab graphics and samples are
            // only touched on a real change.
            if ((int)_currentPresetCategory == category)
            {
                return;
            }
            
            // The first switch turns off the outgoing tab's highlight; None has no graphic, so
            // nothing is hidden.
            switch(_currentPresetCategory)
            {
                case PresetCategory.Metals:
                    _metalsOnGraphic.SetActive(false);
                    break;
                case PresetCategory.NonMetals:
                    _nonMetalsOnGraphic.SetActive(false);
                    break;
                case PresetCategory.Matte:
                    _matteOnGraphic.SetActive(false);
                    break;
                case PresetCategory.Gloss:
                    _glossOnGraphic.SetActive(false);
                    break;
            }
            _currentPresetCategory = (PresetCategory) category;
            // The second switch picks the array and lights the tab; an int outside 0..3 matches no
            // case.
            switch(_currentPresetCategory)
            {
                case PresetCategory.Metals:
                    _activeMaterials = metals;
                    _metalsOnGraphic.SetActive(true);
                    break;
                case PresetCategory.NonMetals:
                    _activeMaterials = nonMetals;
                    _nonMetalsOnGraphic.SetActive(true);
                    break;
                case PresetCategory.Matte:
                    _activeMaterials = matte;
                    _matteOnGraphic.SetActive(true);
                    break;
                case PresetCategory.Gloss:
                    _activeMaterials = gloss;
                    _glossOnGraphic.SetActive(true);
                    break;
            }

            // Samples are filled up to the shorter of the two lengths. For example, with 6 samples
            // and 4 metals, samples 0-3 take metals[0..3] and the next loop disables samples 4 and
            // 5; with 8 metals, only the first 6 are shown.
            for (var i = 0; i < _activeMaterials.Length && i < _samples.Length; i++)
            {
                _samples[i].SetMaterial(_activeMaterials[i]);
            }

            for (var i = _activeMaterials.Length; i < _samples.Length; i++)
            {
                _samples[i].Disable();
            }
        }
        
        /// <summary>
        /// Sets the selected material to the chosen preset material
        /// </summary>
        /// <param name="material"></param>
        public void SelectMaterial(Material material)
        {
            // The pick becomes the paintbrush material as well as the preview.
            _currentPaintbrushMaterial = material;
            selectedMaterial.sharedMaterial = material;
            // Switches the panel from the no-material message to the preview sphere and its label.
            _materialSphereContainer.gameObject.SetActive(true);
            _noMaterialText.SetActive(false);
            _materialText.SetActive(true);
            // Turns the swap toggle on; Unity raises the toggle's onValueChanged only if the value
            // actually changes.
            _materialSwapToggle.isOn = true;
        }
        
        /// <summary>
        /// Resets all materials to the original material
        /// </summary>
        public void ResetMaterials()
        {
            // Resetting is delegated entirely to the swap manager, and this panel keeps no record
            // of swapped materials.
            swapManager.ResetAllMaterials();
        }
        
        /// <summary>
        /// Resets only the selected part or selected material and it's siblings if the toggle is on
        /// </summary>
        public void ResetMaterial()
        {
            swapManager.ResetMaterial();
        }
        public void OnPresetMaterialsButtonPressed()
        {
            ChangePanelMode(MaterialPanelMode.PresetMaterials);
        }

        public void OnCustomMaterialsButtonPressed()
        {
            ChangePanelMode(MaterialPanelMode.CustomMaterials);
        }

        public void OnCustomConfigurationsButtonPressed()
        {
            ChangePanelMode(MaterialPanelMode.CustomConfigurations);
        }
        public void OnBackButtonPressed()
        {
            ChangePanelMode(MaterialPanelMode.None);
        }

        /// <summary>
        /// Every tab row and panel is set from this one mode, so one header set and one content
        /// panel are visible. The exception is CustomMaterials with sub-mode None, where neither
        /// custom panel shows.
        /// </summary>
        public void ChangePanelMode(MaterialPanelMode materialPanelMode)
        {
            _materialPanelMode = materialPanelMode;
            
            // The back button appears in every sub-panel and returns to None through
            // OnBackButtonPressed.
            _backButton.SetActive(materialPanelMode != MaterialPanelMode.None);

            _mainHeaderButtons.SetActive(materialPanelMode == MaterialPanelMode.None);
            _presetMaterialsTabs.SetActive(materialPanelMode == MaterialPanelMode.PresetMaterials);
            _customMaterialsTabs.SetActive(materialPanelMode == MaterialPanelMode.CustomMaterials);
            _customConfigurationsTabs.SetActive(materialPanelMode == MaterialPanelMode.CustomConfigurations);

            _noModePanel.SetActive(materialPanelMode == MaterialPanelMode.None);
            _presetMaterialsPanel.SetActive(materialPanelMode == MaterialPanelMode.PresetMaterials);
            _customMaterialsPanel.SetActive(materialPanelMode == MaterialPanelMode.CustomMaterials && _customMaterialPanelMode == CustomMaterialPanelMode.CustomMaterial);
            _createMaterialsPanel.SetActive(materialPanelMode == MaterialPanelMode.CustomMaterials && _customMaterialPanelMode == CustomMaterialPanelMode.CreateMaterial);
            _customConfigurationsPanel.SetActive(materialPanelMode == MaterialPanelMode.CustomConfigurations);

            switch (_materialPanelMode)
            {
                case MaterialPanelMode.None:
                    _headerText.text = "Swap Material";
                    break;
                case MaterialPanelMode.PresetMaterials:
                    _headerText.text = "Swap Material - Presets";
                    ChangePresetCategory((int) _currentPresetCategory);
                    break;
                case MaterialPanelMode.CustomMaterials:
                    _headerText.text = "Swap Material - Custom";
                    // The tab highlights follow the remembered custom sub-mode, so returning to
                    // Custom restores the last tab.
                    _customLibraryOnGraphic.SetActive(_customMaterialPanelMode == CustomMaterialPanelMode.CustomMaterial);
                    _createMaterialOnGraphic.SetActive(_customMaterialPanelMode == CustomMaterialPanelMode.CreateMaterial);
                    break;
                case MaterialPanelMode.CustomConfigurations:
                    _headerText.text = "Swap Material - Configurations";
                    break;
            }
        }

        public void ChangeCustomMenu(int customMaterialPanelModeIndex)
        {
            var nextMode = (CustomMaterialPanelMode)customMaterialPanelModeIndex;

            // Hides the outgoing sub-panel and highlight before showing the new one; None on
            // either side matches no case, so switching to None only hides.
            switch (_customMaterialPanelMode)
            {
                case CustomMaterialPanelMode.CustomMaterial:
                    _customMaterialsPanel.SetActive(false);
                    _customLibraryOnGraphic.SetActive(false);
                    break;
                case CustomMaterialPanelMode.CreateMaterial:
                    _createMaterialsPanel.SetActive(false);
                    _createMaterialOnGraphic.SetActive(false);
                    break;
            }

            _customMaterialPanelMode = nextMode;
            switch (_customMaterialPanelMode)
            {
                case CustomMaterialPanelMode.CustomMaterial:
                    _customMaterialsPanel.SetActive(true);
                    _customLibraryOnGraphic.SetActive(true);
                    break;
                case CustomMaterialPanelMode.CreateMaterial:
                    _createMaterialsPanel.SetActive(true);
                    _createMaterialOnGraphic.SetActive(true);
                    break;
            }
        }
        
        /// <summary>
        /// The cast does not validate, so an index outside 0..2 is stored as an undefined enum
        /// value.
        /// </summary>
        public void ChangeMaterialSelectionMode(int materialSelectionModeIndex)
        {
            _materialSelectionMode = (MaterialSelectionMode)materialSelectionModeIndex;
        }
        
        public void SetMaterialSwapEnabled(bool state)
        {
            // The swap on/off state lives in the application manager; this panel only forwards it.
            ApplicationManager.Instance.SetSwapMaterialMode(state);
        }
        
        public void EstablishActionGroupLinking(string activeActionKey)
        {
            // The key is given to the toggle, and the toggle is then registered under the same key
            // with the interaction menu manager.
            _activeActionKey = activeActionKey;
            _interactionMenuToggle.SetInteractionToggleGroupKey(_activeActionKey);
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_activeActionKey, _interactionMenuToggle);
        }
        
        public void DisbandActionGroupLinking(string activeActionKey)
        {
            // Removes the toggle under the key passed in, which is not checked against the stored
            // _activeActionKey.
            InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(activeActionKey, _interactionMenuToggle);
        }

        public void Initialise()
        {
            // The guard lets Initialise be called repeatedly, for example on every ResetUI; only
            // the first call runs the setup.
            if (_hasInitialised)
            {
                return;
            }

            // The static Instance is assigned only here, so it stays null until the first
            // Initialise.
            Instance = this;
            
            InitialisePanel();
            // Samples are cached in child order, so sibling order under materialContainer decides
            // which material each sphere shows; GetComponent gives null for a child without the
            // component.
            var count = materialContainer.childCount;
            _samples = new SampleMaterialBehaviour[count];
            for (var i = 0; i < count; i++)
            {
                _samples[i] = materialContainer.GetChild(i).GetComponent<SampleMaterialBehaviour>();
            }
            
            InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
            // Applying the current mode straight away sets availability without waiting for the
            // first change event.
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);

            // The panel is hidden once setup is done, and _hasInitialised is set last.
            gameObject.SetActive(false);

            _hasInitialised = true;
        }

        #endregion

        #region Private Functions

        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            // Single-user and host modes make the panel available; client and participant modes,
            // and any mode not listed, leave it unavailable.
            var isActive = false;
            switch (newMenuMode)
            {
                case InteractionMenuMode.SingleUserVisualisation:
                case InteractionMenuMode.SingleUserLayouts:
                case InteractionMenuMode.MultiUserHost:
                case InteractionMenuMode.MultiUserHostLayouts:
                    isActive = true;
                    break;
                case InteractionMenuMode.MultiUserClient:
                case InteractionMenuMode.MultiUserParticipantLayouts:
                    break;
            }
            SetPanelIsAvailable(isActive);
        }

        public override void DestroyPanel()
        {
            // Removes the handler added in Initialise, so the manager's event no longer refers to
            // this panel.
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;

            base.DestroyPanel();
        }

        #endregion
    }
}
