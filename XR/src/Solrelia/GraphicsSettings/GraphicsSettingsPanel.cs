/*
 * Builds and drives a graphics settings screen. On Awake it fetches the GraphicsSettingsManager
 * singleton, instantiates one control prefab per option listed in the settings interface asset
 * (recursing into toggle sub-options), and syncs every control from the current preset. Control
 * edits go to the manager, and the manager's boolean reply decides between re-reading all controls
 * and refreshing only the Apply and Discard buttons. Leaving with unapplied changes hides the
 * settings card and hands the manager's pending-change list to the prompt panel, whose Apply,
 * Discard and optional Back callbacks route back here. Every close path goes through ClosePanel,
 * which also raises OnGraphicsSettingsPanelClosed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    public class GraphicsSettingsPanel : MonoBehaviour
    {
        /// <summary>
        /// Optional object that is reactivated whenever the panel closes; if it is left null,
        /// closing only hides this panel.
        /// </summary>
        [SerializeField]
        private GameObject _uiToShowOnClose;

        [Header("Graphics Settings Interface")]
        [SerializeField]
        GraphicsSettingsInterface _settingsInterface;

        [Header("Settings Card")]
        [SerializeField]
        GameObject _settingsCard;

        [Header("Controls UI")]
        [SerializeField]
        Transform _controlsContent;

        [Header("Control Types")]
        [SerializeField]
        GraphicsSettingsSelection _selectionControl;
        [SerializeField]
        GraphicsSettingsToggle _toggleControl;
        [SerializeField]
        GraphicsSettingsSlider _sliderControl;

        [Header("Bottom Group")]
        [SerializeField]
        CanvasGroup _discardButtonCanvasGroup;
        [SerializeField]
        CanvasGroup _applyButtonCanvasGroup;

        [Header("Pending Changes Prompt Panel")]
        [SerializeField]
        GraphicsSettingsPendingChangesPromptPanel _pendingPromptPanel;

        /// <summary>
        /// Raised at the end of every ClosePanel call, after this GameObject is deactivated and
        /// _uiToShowOnClose is shown.
        /// </summary>
        public Action OnGraphicsSettingsPanelClosed;

        /// <summary>
        /// True while the manager's working selection differs from the configuration in use, which
        /// is the same test that makes Apply and Discard interactable.
        /// </summary>
        public bool PendingChanges => !_graphicsSettingsManager.CurrentSelectionMatchesInUse;

        /// <summary>
        /// Maps each option to its instantiated control, including toggle sub-options.
        /// CreateUIElement fills it once and ChangeUIToPreset walks it. Dictionary.Add throws if
        /// the interface asset lists the same option twice.
        /// </summary>
        private Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, GraphicsSettingsControl> _controlOptionsDictionary = new Dictionary<GraphicsSettingsInterfaceOptionTypeEnum, GraphicsSettingsControl>();

        private GraphicsSettingsManager _graphicsSettingsManager;
        private GraphicsSettingsPresetHelper _presetHelper;

        /// <summary>
        /// Callback stored by RequirePendingChangesAction. While it is non-null, a required
        /// resolution is still open, and further requests are ignored until PendingChangesResolved
        /// runs it and clears it.
        /// </summary>
        private Action _onPendingChangesResolved;

        /// <summary>
        /// Close button logic is split between when pending changes are or are not accounted for.
        /// If there are no pending changes, the panel is closed.
        /// If there are pending changes, the user is given the option to: Apply the changes, discard the
        /// changes or go back to modifying options. Going back is currently only available here. For the
        /// other times this script is used, we don't want to provide the user with the option, as once they
        /// leave they shouldn't be expected to come back, and can return changes in effect to the options
        /// by discarding.
        /// </summary>
        public void OnBackButtonPressed()
        {
            if(_graphicsSettingsManager.CurrentSelectionMatchesInUse)
            {
                ClosePanel();
            }
            else
            {
                // Passing a Back callback makes the prompt panel show its back button;
                // RequirePendingChangesAction passes null and gets only Apply and Discard.
                ShowPendingChangesUI(OnPromptPanelApply,
                                     OnPromptPanelDiscard, 
                                     OnPromptPanelBack);
            }
        }

        public void OnApplyButtonPressed()
        {
            ApplyPresetConfigurationChanges();
        }

        public void OnDiscardButtonPressed()
        {
            DiscardPresetConfigurationChanges();
        }

        /// <summary>
        /// Shows the pending changes prompt without a back option. Once the changes are applied or
        /// discarded, the panel is closed and the provided <paramref name="onPendingChangesResolved"/>
        /// action is run.
        /// </summary>
        /// <param name="onPendingChangesResolved"></param>
        public void RequirePendingChangesAction(Action onPendingChangesResolved)
        {
            // if a prompt panel is already visible or if another pending change is already in progress,
            // we don't want to show anything or override the existing action.
            // this action is assumed to be ongoing
            // - resolving pending changes will close the panel and revisit this next step
            if (_onPendingChangesResolved != null)
            {
                return;
            }

            // Stored before the prompt shows so that OnPromptPanelApply or OnPromptPanelDiscard
            // can run it through PendingChangesResolved.
            _onPendingChangesResolved = onPendingChangesResolved;
            ShowPendingChangesUI(OnPromptPanelApply,
                                 OnPromptPanelDiscard,
                                 null);
        }

        public void CloseUI()
        {
            ClosePanel();
        }

        /// <summary>
        /// Full refresh: re-reads every control's value from the preset, then recomputes whether
        /// Apply and Discard can be interacted with.
        /// </summary>
        private void UpdateUI()
        {
            ChangeUIToPreset();
            UpdateButtonAvailability();
        }

        private void ChangeUIToPreset()
        {            
            GraphicsSettingsControl graphicsSettingsControl = null;
            // Walks every registered control, sub-options included, so nested controls are synced
            // along with top-level ones.
            foreach (KeyValuePair<GraphicsSettingsInterfaceOptionTypeEnum, GraphicsSettingsControl> controlOptionPair in _controlOptionsDictionary)
            {
                graphicsSettingsControl = controlOptionPair.Value;
                UpdateControlUI(ref graphicsSettingsControl);
            }
        }

        /// <summary>
        /// All three control callbacks follow one pattern: the manager records the value and
        /// returns whether the whole UI must be re-read (see DetermineUIChangeAfterValueChange).
        /// </summary>
        private void OnToggleValueChanged(GraphicsSettingsInterfaceOptionTypeEnum controlOption, bool value)
        {
            bool updateUI = _graphicsSettingsManager.OnToggleValueChanged(controlOption, value);
            DetermineUIChangeAfterValueChange(updateUI);
        }

        private void OnSelectionValueChanged(GraphicsSettingsInterfaceOptionTypeEnum controlOption, int value)
        {
            bool updateUI = _graphicsSettingsManager.OnSelectionValueChanged(controlOption, value);
            DetermineUIChangeAfterValueChange(updateUI);
        }

        private void OnSliderValueChanged(GraphicsSettingsInterfaceOptionTypeEnum controlOption, float value)
        {
            bool updateUI = _graphicsSettingsManager.OnSliderValueChanged(controlOption, value);
            // The slider is re-read from the preset right away, whatever the manager replies, so
            // its position is set to the stored value and its label text is regenerated.
            GraphicsSettingsControl graphicsSettingsControl = _controlOptionsDictionary[controlOption];
            UpdateSliderControlUI(ref graphicsSettingsControl);
            DetermineUIChangeAfterValueChange(updateUI);
        }

        private void UpdateControlUI(ref GraphicsSettingsControl settingsControl)
        {
            // Dispatches on ControlType, which each control subclass fixes, so the as-casts in the
            // three update helpers match the instance. Any other type is skipped.
            switch (settingsControl.ControlType)
            {
                case GraphicsSettingsInterfaceControlTypeEnum.Selection:
                    UpdateSelectionControlUI(ref settingsControl);
                    break;
                case GraphicsSettingsInterfaceControlTypeEnum.Toggle:
                    UpdateToggleControlUI(ref settingsControl);
                    break;
                case GraphicsSettingsInterfaceControlTypeEnum.Slider:
                    UpdateSliderControlUI(ref settingsControl);
                    break;
            }
        }

        private void UpdateToggleControlUI(ref GraphicsSettingsControl settingsControl)
        {
            GraphicsSettingsToggle graphicsSettingsToggle = settingsControl as GraphicsSettingsToggle;
            // GetValueFromPreset returns object and the cast unboxes it, so the preset must hold a
            // boxed bool for a toggle option or an InvalidCastException is thrown. The same rule
            // applies to int for selections and float for sliders.
            graphicsSettingsToggle.SetToggleValue((bool)_graphicsSettingsManager.GetValueFromPreset(graphicsSettingsToggle.ControlOptionType));
        }

        private void UpdateSelectionControlUI(ref GraphicsSettingsControl settingsControl)
        {
            GraphicsSettingsSelection graphicsSettingsSelection = settingsControl as GraphicsSettingsSelection;
            graphicsSettingsSelection.SetSelectionValue((int)_graphicsSettingsManager.GetValueFromPreset(graphicsSettingsSelection.ControlOptionType));
        }

        private void UpdateSliderControlUI(ref GraphicsSettingsControl settingsControl)
        {
            GraphicsSettingsSlider graphicsSettingsSlider = settingsControl as GraphicsSettingsSlider;
            object value = _graphicsSettingsManager.GetValueFromPreset(graphicsSettingsSlider.ControlOptionType);
            // Unboxing needs an exact boxed float; a boxed double or int throws instead of
            // converting.
            float valueFloat = (float)(value);
            graphicsSettingsSlider.SetSliderValue(valueFloat);
            // The label comes from the manager's formatting of the same float just applied, so the
            // text and the slider position agree.
            graphicsSettingsSlider.SetTextValue(_graphicsSettingsManager.GetSliderText(graphicsSettingsSlider.ControlOptionType, valueFloat));
        }

        private void DetermineUIChangeAfterValueChange(bool updateUI)
        {
            // True re-reads every control from the preset. False skips that and only recomputes
            // Apply and Discard interactivity, leaving the other controls as they are.
            if (updateUI)
            {
                UpdateUI();
            }
            else
            {
                UpdateButtonAvailability();
            }
        }

        private void ShowPendingChangesUI(Action onApply, Action onDiscard, Action onBack)
        {
            // The settings card stays hidden while the prompt is up; OnPromptPanelBack and
            // PendingChangesResolved show it again.
            _settingsCard.gameObject.SetActive(false);
            // The list is taken from the manager when the prompt opens, so it reflects the
            // selection at that moment.
            _pendingPromptPanel.ShowPendingChanges(_graphicsSettingsManager.GetPendingPresetChanges(), 
                                                   onApply,
                                                   onDiscard,
                                                   onBack);
        }

        private void ApplyPresetConfigurationChanges()
        {
            // Applying does not change any shown value, so only the button states are recomputed
            // instead of a full refresh.
            _graphicsSettingsManager.ApplyCurrentConfiguration();
            UpdateButtonAvailability();
        }

        private void DiscardPresetConfigurationChanges()
        {
            // Discarding reverts the selection to the in-use configuration, so every control is
            // re-read to show the reverted values.
            _graphicsSettingsManager.ResetToInUseConfiguration();
            UpdateUI();
        }

        private void UpdateButtonAvailability()
        {
            // Apply and Discard always share one state: both are interactable exactly when the
            // selection differs from the in-use configuration.
            bool canBeInteracted = !_graphicsSettingsManager.CurrentSelectionMatchesInUse;
            _discardButtonCanvasGroup.interactable = canBeInteracted;
            _applyButtonCanvasGroup.interactable = canBeInteracted;
        }

        private void OnGraphicsPresetChanged()
        {
            // Preset changes reported by the manager and the initial sync in Awake both take the
            // full-refresh path.
            UpdateUI();
        }

        private void CreateUI()
        {
            // Without an interface asset nothing is built and the dictionary stays empty. Later
            // refreshes then only touch the buttons.
            if (_settingsInterface == null)
            {
                Debug.LogError("Settings Interface Missing");
                return;
            }

            foreach (GraphicsSettingsInterfaceControl settingOptionControl in _settingsInterface.GraphicsSettingsOptions)
            {
                CreateUIElement(settingOptionControl);
            }
        }

        /// <summary>
        /// Recursive. A toggle's sub-options are created and registered before the toggle's own
        /// SetUI runs, so the toggle already knows its sub-controls when it first computes their
        /// availability. Every control becomes a sibling under _controlsContent in creation order:
        /// the toggle first, then its off sub-options, then its on sub-options.
        /// </summary>
        private GraphicsSettingsControl CreateUIElement(GraphicsSettingsInterfaceControl interfaceControl)
        {
            GraphicsSettingsControl createdGraphicsSettingsControlUI = null;

            switch (interfaceControl.ControlType)
            {
                case GraphicsSettingsInterfaceControlTypeEnum.Toggle:
                    GraphicsSettingsToggle graphicsSettingsToggle = Instantiate(_toggleControl, _controlsContent);
                    graphicsSettingsToggle.OnValueChanged = OnToggleValueChanged;

                    GraphicsSettingsControl graphicsSettingsSubControl = null;
                    GraphicsSettingsInterfaceControlToggle graphicsSettingsControlToggle = interfaceControl as GraphicsSettingsInterfaceControlToggle;
                    // Either sub-option list may be null. A sub-entry of unknown type yields null
                    // and is left out.
                    if (graphicsSettingsControlToggle.OffSubOptions != null)
                    {
                        foreach (GraphicsSettingsInterfaceControl subInterfaceControlOff in graphicsSettingsControlToggle.OffSubOptions)
                        {
                            graphicsSettingsSubControl = CreateUIElement(subInterfaceControlOff);
                            if (graphicsSettingsSubControl != null)
                            {
                                // false files the control under the toggle's off list, so it is
                                // offered while the toggle is off.
                                graphicsSettingsToggle.AddSubMenuControl(graphicsSettingsSubControl, false);
                            }
                        }
                    }

                    if (graphicsSettingsControlToggle.OnSubOptions != null)
                    {
                        foreach (GraphicsSettingsInterfaceControl subInterfaceControlOn in graphicsSettingsControlToggle.OnSubOptions)
                        {
                            graphicsSettingsSubControl = CreateUIElement(subInterfaceControlOn);
                            if (graphicsSettingsSubControl != null)
                            {
                                graphicsSettingsToggle.AddSubMenuControl(graphicsSettingsSubControl, true);
                            }
                        }
                    }

                    createdGraphicsSettingsControlUI = graphicsSettingsToggle;
                    break;

                case GraphicsSettingsInterfaceControlTypeEnum.Slider:
                    GraphicsSettingsSlider graphicsSettingsSlider = Instantiate(_sliderControl, _controlsContent);
                    graphicsSettingsSlider.OnValueChanged = OnSliderValueChanged;
                    createdGraphicsSettingsControlUI = graphicsSettingsSlider;
                    break;

                case GraphicsSettingsInterfaceControlTypeEnum.Selection:
                    GraphicsSettingsSelection graphicsSettingsSelection = Instantiate(_selectionControl, _controlsContent);
                    graphicsSettingsSelection.OnValueChanged = OnSelectionValueChanged;
                    createdGraphicsSettingsControlUI = graphicsSettingsSelection;
                    break;

                // An unknown type returns before SetUI and registration, so nothing is added to
                // the dictionary for it.
                default:
                    Debug.LogError("Unknown Settings Interface Control Type Detected");
                    return null;
            }

            // SetUI configures the instance from its interface entry, and for selections and
            // toggles also registers their display strings with the preset helper. Only after that
            // is the control keyed by its option.
            createdGraphicsSettingsControlUI.SetUI(interfaceControl, _presetHelper);
            _controlOptionsDictionary.Add(interfaceControl.ControlOptionEnum, createdGraphicsSettingsControlUI);

            return createdGraphicsSettingsControlUI;
        }

        /// <summary>
        /// Both prompt callbacks first apply or discard, then resolve: the card is shown again, the
        /// panel closes, and any required callback runs.
        /// </summary>
        private void OnPromptPanelApply()
        {
            ApplyPresetConfigurationChanges();
            PendingChangesResolved();
        }

        private void OnPromptPanelDiscard()
        {
            DiscardPresetConfigurationChanges();
            PendingChangesResolved();
        }

        private void PendingChangesResolved()
        {
            // Restores the card that ShowPendingChangesUI hid, so it is visible the next time the
            // panel is opened.
            _settingsCard.gameObject.SetActive(true);
            ClosePanel();

            if (_onPendingChangesResolved != null)
            {
                // The callback runs before the field is cleared. A RequirePendingChangesAction
                // call made from inside it therefore returns early and is dropped.
                _onPendingChangesResolved?.Invoke();
                _onPendingChangesResolved = null;
            }
        }

        private void OnPromptPanelBack()
        {
            // The prompt panel has already hidden itself, so this only restores the card. Pending
            // changes remain and the settings panel stays open.
            _settingsCard.gameObject.SetActive(true);
        }

        private void ClosePanel()
        {
            // Deactivating keeps the object alive, so the controls and the manager subscription
            // persist for the next opening.
            gameObject.SetActive(false);
            if (_uiToShowOnClose != null)
            {
                _uiToShowOnClose.SetActive(true);
            }
            OnGraphicsSettingsPanelClosed?.Invoke();
        }

        private void Awake()
        {
            // The manager and preset helper must be fetched before CreateUI, which passes the
            // helper to each control's SetUI. The subscription is made before the initial sync.
            _graphicsSettingsManager = GraphicsSettingsManager.Instance;
            _presetHelper = _graphicsSettingsManager.PresetHelper;
            _graphicsSettingsManager.OnGraphicsPresetChanged += OnGraphicsPresetChanged;

            CreateUI();
            // Initial sync: sets every control from the current preset and computes the button
            // states.
            OnGraphicsPresetChanged();
        }

        private void OnDestroy()
        {
            // Guards the unsubscribe in case Awake never ran or did not obtain a manager.
            if (_graphicsSettingsManager != null)
            {
                _graphicsSettingsManager.OnGraphicsPresetChanged -= OnGraphicsPresetChanged;
            }
        }
    }
}
