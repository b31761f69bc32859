/*
 * Builds a label browsing panel with one button per model, added by CreateModelButton and removed
 * by ModelDeleted. For the selected model it lists tree level buttons, and clicking one asks the
 * label manager to generate labels for that level. RefreshUI reads the label manager's state to
 * show the page range, the expand, hide and paging buttons, and the maximum label count. The
 * selected model is held in _modelSelected, and modelButtons maps each model to its button so
 * deletions and the return-to-title reset can find and destroy them. Awake sets the static
 * Instance and hides the panel, and Start applies the stored maximum labels.
 */
using System;
using System.Collections.Generic;
using Tallafen.Guides.Labels;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    public class LabelsPanel : GuidesBasePanel
    {
        [SerializeField] private LabelManager _labelManager;
        
        [Header("Panel Object")]
        [SerializeField] private GameObject _panelObject;

        [Header("Button Prefabs")]
        [SerializeField] private GameObject _buttonPrefab;
        [SerializeField] private GameObject _levelButtonPrefab;

        [Header("Button Containers")]
        [SerializeField] private GameObject _modelButtonOverlayObject;
        [SerializeField] private GameObject _levelButtonOverlayObject;
        [SerializeField] private Transform _modelButtonContainer;
        [SerializeField] private Transform _levelButtonContainer;

        [Header("Dependent Elements")]
        [SerializeField] private TextMeshProUGUI _selectedModelText;
        [SerializeField] private Image _selectedModelThumbnail;
        [SerializeField] private TextMeshProUGUI _selectedLevelText;

        [SerializeField] private TextMeshProUGUI _labelsShowingText;
        [SerializeField] private GameObject _hideAllLabelsButton;
        [SerializeField] private GameObject _expandLabelsButton;
        [SerializeField] private GameObject _nextNodesButton;
        [SerializeField] private GameObject _previousNodesButton;

        [Header("Maximum Labels Input")]
        [SerializeField] private TMP_Text _maximumLabelsText;
        [SerializeField] private TMP_InputField _maximumLabelsInput;
        [SerializeField] private GameObject _maximumLabelsInputPanel;

        public Action OnHideLabels;
        
        /// <summary>
        /// Maps each model to its button; its count decides ShowLabelPanelButton. Dictionary.Add
        /// throws if the same model is registered twice.
        /// </summary>
        private Dictionary<GuidesObject, GameObject> modelButtons = new Dictionary<GuidesObject, GameObject>();
        private GuidesObject _modelSelected;
        private const string INFO_TEXT = "Select a model and tree level to view labels.";
        private const string UNSELECTED_TEXT = "Click to select";

        /// <summary>
        /// Set in Awake to the most recently woken instance.
        /// </summary>
        public static LabelsPanel Instance { get; private set; }

        /// <summary>
        /// Determines whether the button for this panel is visible in both the Unity GUI and in author mode
        /// Return true to show the button Return false to hide the button
        /// </summary>
        public bool ShowLabelPanelButton => modelButtons.Count > 0;

        /// <summary>
        /// Refreshes only when showing, so the counts are current whenever the panel opens.
        /// </summary>
        public override void SetPanelIsShowing(bool enabled)
        {
            base.SetPanelIsShowing(enabled);
            if (enabled)
            {
                RefreshUI();
            }
        }
        
        public void SetSettingsPanelActive(bool active)
        {
            _maximumLabelsInputPanel.SetActive(active);
        }
        
        public void ExpandAllLabels()
        {
            _labelManager.ExpandLabels();
        }
        
        /// <summary>
        /// Runs when editing of the maximum field ends; existing labels are destroyed before the
        /// new maximum is applied.
        /// </summary>
        public void OnEndEdit()
        {
            DestroyLabels(true);
            SetMaximumLabels(_maximumLabelsInput.text);
        }

        /// <summary>
        /// Clears all labels and resets the level text, but keeps the selected model.
        /// </summary>
        public void DestroyLabels(bool byUser = true)
        {
            _labelManager.DestroyLabels();
            
            _selectedLevelText.text = UNSELECTED_TEXT;
        }

        public void CreateModelButton(GuidesObject model)
        {
            // The button is created under the model container; its name and thumbnail come from
            // the model, with the thumbnail found by name under the prefab's first child.
            GameObject modelButton = Instantiate(_buttonPrefab, _modelButtonContainer);
            modelButton.GetComponentInChildren<TextMeshProUGUI>(true).text = model.Name;
            modelButton.transform.GetChild(0).Find("Thumbnail").GetComponent<Image>().sprite = model.Thumbnail;

            // The lambda captures this model and button, so each button selects its own model.
            modelButton.GetComponent<Button>().onClick.AddListener(() =>
            {
                ModelButtonClicked(modelButton, model);
            });

            modelButtons.Add(model, modelButton);
            
            // This method creates a new model button and also populates the current step panel with the correct information
            GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
        }
        
        /// <summary>
        /// Removes the model's button if present, and clears the level list if it was the selected
        /// model. The panel is hidden once no models remain.
        /// </summary>
        public void ModelDeleted(GuidesObject model)
        {
            if (modelButtons.ContainsKey(model))
            {
                Destroy(modelButtons[model]);
                modelButtons.Remove(model);
            }

            if (_modelSelected == model)
            {
                ClearLevelPanel();
            }

            if (modelButtons.Count == 0)
            {
                SetPanelIsShowing(false);
            }
            
            GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
        }

        /// <summary>
        /// Paging is delegated to the label manager; the UI is then redrawn for its new page.
        /// </summary>
        public void NextButtonClicked()
        {
            _labelManager.NextPage();
            RefreshUI();
        }

        public void PreviousButtonClicked()
        {
            _labelManager.PreviousPage();
            RefreshUI();
        }

        public void OnLabelTextClicked()
        {
        }

        public void RefreshUI()
        {
            _maximumLabelsText.text = $"Maximum Labels: { Labels.LabelManager.Instance.MaximumLabels}";
            
            // show/hide expand all labels button
            _expandLabelsButton.gameObject.SetActive(_labelManager.ModelLabelsShowing);
            
            // show/hide hide all labels button
            _hideAllLabelsButton.gameObject.SetActive(_labelManager.ModelLabelsShowing);
            
            
            if (_labelManager.ModelLabelsShowing)
            {
                // For example, a maximum of 10 on page 2 with 25 labels gives start 20 and end 30,
                // clamped to 25, shown as 20 - 25 / 25.
                var start = _labelManager.CurrentPage * _labelManager.MaximumLabels;
                var end = start + _labelManager.MaximumLabels;
                
                if(end > _labelManager.LabelsThisLevel.Count)
                {
                    end = _labelManager.LabelsThisLevel.Count;
                }

                _labelsShowingText.text = $"Showing labels \n {start} - {end} / {_labelManager.LabelsThisLevel.Count}";
            }
            else
            {
                _labelsShowingText.text = INFO_TEXT;
            }

            // Both paging buttons show together, and only when there is more than one page.
            _previousNodesButton.SetActive(_labelManager.MaxPages > 1);
            _nextNodesButton.SetActive(_labelManager.MaxPages > 1);

            // Forced rebuild so changed texts and buttons resize this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_panelObject.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Selecting a model destroys the current labels, rebuilds the level list for its tree
        /// depth and resets the level text, so no level counts as chosen until one is clicked.
        /// </summary>
        private void ModelButtonClicked(GameObject button, GuidesObject model)
        {
            Labels.LabelManager.Instance.DestroyLabels();
            PopulateLevelPanel(model.MaxTreeLevel);
            
            _modelSelected = model;            
            
            _selectedModelText.text = model.Name;
            _selectedModelThumbnail.sprite = model.Thumbnail;
            _selectedLevelText.text = UNSELECTED_TEXT;
            
            // Closes the model chooser overlay.
            _modelButtonOverlayObject.SetActive(false);
            RefreshUI();
        }

        /// <summary>
        /// Non-numeric input leaves the manager's maximum unchanged. In both cases the settings
        /// panel closes, and any labels that are showing restart from the first page.
        /// </summary>
        private void SetMaximumLabels(string keyboardInput)
        {
            // try and set the maximum labels, if it doesn't set, use the value in the dial
            if (int.TryParse(keyboardInput, out int result))
            {
                _labelManager.SetMaximumLabels(int.Parse(keyboardInput));
            }
            
            _maximumLabelsInputPanel.SetActive(false);
            
            if (_labelManager.ModelLabelsShowing)
            {
                _labelManager.GoToFirstPage();
                _labelManager.SetLabelsActiveState(true);
            }
        }

        private void LevelButtonClicked(bool allLeafNodes, GameObject levelButton)
        {
            // The level is the button's position under the container plus one, so the first button
            // gives level 1 and the All Leaf Nodes button, placed after the numbered ones, gives
            // MaxTreeLevel + 1.
            var level = levelButton.transform.GetSiblingIndex() + 1;
            
            Labels.LabelManager.Instance.GenerateLabelsForGuidesObject(_modelSelected, level);
            
            _selectedLevelText.text = $"Level {level}";
            
            _levelButtonOverlayObject.SetActive(false);
            RefreshUI();
        }

        /// <summary>
        /// Replaces the level buttons: numbered buttons 1 to numberOfLevels followed by one All
        /// Leaf Nodes button, so a depth of 3 gives four buttons.
        /// </summary>
        private void PopulateLevelPanel(int numberOfLevels)
        {
            foreach (Transform t in _levelButtonContainer)
            {
                // Unity defers Destroy to the end of the frame, so destroying children while
                // iterating them does not skip any.
                Destroy(t.gameObject);
            }
            
            for (var i = 1; i <= numberOfLevels; i++)
            {
                GameObject levelButton = Instantiate(_levelButtonPrefab, _levelButtonContainer);
                levelButton.GetComponentInChildren<TextMeshProUGUI>(true).text = $"Level {i}";

                levelButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    LevelButtonClicked(false, levelButton);
                });
            }
            
            GameObject allLeafNodes = Instantiate(_levelButtonPrefab, _levelButtonContainer);
            allLeafNodes.GetComponentInChildren<TextMeshProUGUI>(true).text = $"All Leaf Nodes";

            allLeafNodes.GetComponent<Button>().onClick.AddListener(() =>
            {
                LevelButtonClicked(true, allLeafNodes);
            });
        }
        
        /// <summary>
        /// Destroys every level button and redraws the panel.
        /// </summary>
        private void ClearLevelPanel()
        {
            foreach (Transform t in _levelButtonContainer)
            {
                Destroy(t.gameObject);
            }
            
            RefreshUI();
        }


        /// <summary>
        /// Return-to-title reset: destroys all model and level buttons, forgets the selection and
        /// hides the thumbnail.
        /// </summary>
        private void ClearPanel()
        {
            foreach (Transform t in _modelButtonContainer)
            {
                Destroy(t.gameObject);
            }

            modelButtons.Clear();
            ClearLevelPanel();
            _modelSelected = null;

            _selectedModelText.text = UNSELECTED_TEXT;
            _selectedLevelText.text = UNSELECTED_TEXT;
            _selectedModelThumbnail.gameObject.SetActive(false);

            RefreshUI();
        }

        protected override void Awake()
        {
            base.Awake();
            
            Instance = this;
            Initialise();
            // The maximum labels settings sub-panel also starts hidden.
            SetSettingsPanelActive(false);
        }

        private void Start()
        {
            GuidesManager.Instance.OnReturnToTitle += ClearPanel;      
            // Applies the stored maximum through the same path as user input, which also closes
            // the settings panel.
            SetMaximumLabels(GuidesSettings.Instance.MaximumLabels.ToString());
            _selectedModelText.text = UNSELECTED_TEXT;
            _selectedLevelText.text = UNSELECTED_TEXT;
            
            _selectedModelThumbnail.gameObject.SetActive(false);
        }

        protected override void OnDestroy()
        {
            GuidesManager.Instance.OnReturnToTitle -= ClearPanel;
            base.OnDestroy();
        }
    }
}
