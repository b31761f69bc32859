/*
 * Drives the pages of a step-by-step orthogonal animation setup: choosing a component, setting its
 * start and end positions, entering speed settings, and editing existing animations. Button
 * handlers call into OrthogonalAnimationManager, which changes its state and raises
 * CurrentOrthogonalAnimationStateChanged; OnCurrentOrthogonalAnimationStageChanged then shows the
 * matching page and prepares its controls. A single view-only row for the selected component is
 * created once and moved between page containers as the state advances. Initialise must run before
 * any handler, because _manager is only assigned there; DisplayInitialView calls it for that
 * reason.
 */
using TMPro;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
   public class PathAnalysisOrthogAnimModeInterface : OrthogonalAnimationDisplayManager
   {
      /// <summary>
      /// Each page object is shown only while the manager's state matches it, so at most one of
      /// these pages is active at a time.
      /// </summary>
      [Header("Pages")]
      [SerializeField] private PathAnalysisPanel _mainPanel = default;
      [SerializeField] private GameObject _selectModePage = default;
      [SerializeField] private GameObject _selectComponentPage = default;
      [SerializeField] private GameObject _setStartPositionPage = default;
      [SerializeField] private GameObject _setEndPositionPage = default;
      [SerializeField] private GameObject _otherSettingsPage = default;
      [SerializeField] private GameObject _editListPage = default;
      [SerializeField] private GameObject _endOfSetupPage = default;

      [Header("Select Component Objects")]
      [SerializeField] private InteractionMenuToggle _selectComponentToggle = default;
      /// <summary>
      /// Shown when the chosen component already has an animation, to warn that continuing replaces
      /// it.
      /// </summary>
      [SerializeField] QuestionDialogViewModel _questionDialog = default;

      [Header("Start Position Buttons")]
      [SerializeField] ButtonBehaviour _resetStartPositionButton = default;

      [Header("End Position Buttons")]
      [SerializeField] ButtonBehaviour _confirmEndPositionButton = default;
      [SerializeField] ButtonBehaviour _resetEndPositionButton = default;

      [Header("Settings Input")]
      [SerializeField] private TMP_InputField _speedInputField = default;
      [SerializeField] private Toggle _startOnPathToggle = default;
      [SerializeField] ErrorPanelViewModel _pathErrorPanel = default;
      /// <summary>
      /// Last speed text that was accepted, written back into the field when a new entry fails to
      /// parse.
      /// </summary>
      string _previousInputFieldValue = "";

      [Header("Edit Page Content")]
      [SerializeField] private GameObject _editHintText = default;
      [SerializeField] private GameObject _noComponentsToEditText = default;

      [Header("Chosen Part Display")]
      [SerializeField] Transform _selectComponentRowContainer = default;
      [SerializeField] Transform _setStartPositionRowContainer = default;
      [SerializeField] Transform _setEndPositionRowContainer = default;
      [SerializeField] Transform _componentSelectionScrollViewContent = default;

      [Header("TopBarButtons")]
      [SerializeField] GameObject _backButton = default;

      [SerializeField] private OrthogonalAnimationObjectDetailsRow _rowPrefab = default;

      /// <summary>
      /// Cached in Initialise; null until then, so every handler depends on Initialise having run.
      /// </summary>
      OrthogonalAnimationManager _manager = default;
      /// <summary>
      /// Toggle group key taken from the layout manager, so the select-component toggle is grouped
      /// with the layout action toggles under the same key.
      /// </summary>
      private string _layoutsActionKey = "";
      bool _hasInitialised = false;
      /// <summary>
      /// View-only row for the selected component, created lazily and reused across selections
      /// until DisplayInitialView drops it.
      /// </summary>
      OrthogonalAnimationObjectDetailsRow _currentDisplayRow = default;


      /// <summary>
      /// The flag makes repeated calls harmless, so DisplayInitialView can call this every time
      /// without subscribing to the manager events twice. The subscriptions are made before
      /// base.Initialise runs.
      /// </summary>
      public override void Initialise()
      {
         if(!_hasInitialised)
         {
            _manager = OrthogonalAnimationManager.Instance;
            _manager.CurrentOrthogonalAnimationEditTargetChanged += OnCurrentAnalysisTargetComponentsChanged;
            _manager.ValidOrthogonalAnimationTargetComponentStateChanged += SetConfirmComponentSelectionAvailability;
            _manager.CurrentOrthogonalAnimationStateChanged += OnCurrentOrthogonalAnimationStageChanged;
            _manager.CurrentComponentPositionMoved += UpdateUIOnPositionMoved;
            _manager.ComponentDeleted += UpdateAnimationsOnDelete;

            _layoutsActionKey = InteractionMenuLayoutManager.Instance.LayoutActiveActionToggleGroupKey;
            _selectComponentToggle.SetInteractionToggleGroupKey(_layoutsActionKey);
            InteractionMenuManager.Instance.AddToInteractionToggleGroup(_layoutsActionKey, _selectComponentToggle);

            base.Initialise();
            _hasInitialised = true;
         }
      }

      /// <summary>
      /// Clears the displayed rows and destroys the pooled rows and the current display row before
      /// unsubscribing from the same five manager events that Initialise added.
      /// </summary>
      protected override void OnDestroy()
      {
         ClearAnimationRowList();
         foreach (OrthogonalAnimationObjectDetailsRow row in _availableRows)
         {
            Destroy(row);
         }
         _availableRows.Clear();
         Destroy(_currentDisplayRow);

         _manager.CurrentOrthogonalAnimationEditTargetChanged -= OnCurrentAnalysisTargetComponentsChanged;
         _manager.ValidOrthogonalAnimationTargetComponentStateChanged -= SetConfirmComponentSelectionAvailability;
         _manager.CurrentOrthogonalAnimationStateChanged -= OnCurrentOrthogonalAnimationStageChanged;
         _manager.CurrentComponentPositionMoved -= UpdateUIOnPositionMoved;
         _manager.ComponentDeleted -= UpdateAnimationsOnDelete;
      }

      /// <summary>
      /// Resets the flow to InitialSelection and hides the display row. The reference is cleared,
      /// so the next component selection instantiates a new row.
      /// </summary>
      public void DisplayInitialView()
      {
         Initialise();
         _manager.SetCurrentState(OrthogAnimState.InitialSelection);
         if (_currentDisplayRow != null)
         {
            _currentDisplayRow.gameObject.SetActive(false);
            _currentDisplayRow = null;
         }
      }

      /// <summary>
      /// Maps each state to its previous step. States with no case, such as SetStartPosition and
      /// EndConfirmationMode, make this do nothing. Leaving Edit clears the rows first so they are
      /// not left in the scroll view.
      /// </summary>
      public void PageBackPressed()
      {
         switch (_manager.OrthogonalAnimationState)
         {
            case OrthogAnimState.InitialSelection:
               _manager.ExitOrthogonalAnimationMode();
               _mainPanel.SetInterfaceState(InterfaceState.SelectMode);
               break;
            case OrthogAnimState.SelectComponent:
               _selectComponentToggle.SetToggleState(false, false);
               _manager.BackToModeSelect();
               break;
            case OrthogAnimState.SelectEndPosition:
               _manager.BackToStartSelect();
               break;
            case OrthogAnimState.OtherSettings:
               _manager.BackToEndSelect();
               break;
            case OrthogAnimState.Edit:
               ClearAnimationRowList();
               _manager.BackToModeSelect();
               break;
         }
      }

      public void OnSelectComponentModeButtonPressed()
      {
         _manager.SetCurrentState(OrthogAnimState.SelectComponent);
      }

      public void OnEditButtonPressed()
      {
         _manager.SetCurrentState(OrthogAnimState.Edit);
      }

      /// <summary>
      /// The toggle's on/off value directly enables or disables part selection in the layout.
      /// </summary>
      public void OnSelectComponentToggleValueChanged(bool isOn)
      {
         _manager.SetLayoutPartSelectEnabled(isOn);
      }

      public void OnClearSelectedComponentButtonPressed()
      {
         _manager.ClearSelectedComponent();
      }

      public void OnResetStartPositionButtonPressed()
      {
         _manager.ResetComponentPositionStartMode();
      }

      public void OnConfirmComponentStartPosition()
      {
         _manager.ConfirmOrthogonalAnimationStartPosition();
      }

      public void OnConfirmEndPositionButtonPressed()
      {
         _manager.ConfirmOrthogonalAnimationEndPosition();
      }

      public void OnResetEndPositionButtonPressed()
      {
         _manager.ResetComponentPositionEndMode();
      }

      /// <summary>
      /// An empty or null entry sets no speed but is still recorded as the last accepted text. For
      /// example, "12" is accepted and stored; typing "12a" then makes float.Parse throw, the error
      /// panel is shown, and the field is set back to "12".
      /// </summary>
      public void OnSpeedValueChanged(string valueString)
      {
         try
         {
            if (valueString != null && valueString != "")
            {
               float speed = float.Parse(valueString);
               _manager.SetComponentSpeed(speed);
            }
            _previousInputFieldValue = valueString;
         }
         catch
         {
            _pathErrorPanel.ShowError("Animation Setup Error", "Input Field Only Accepts Numbers", true);
            _speedInputField.interactable = false;
            _speedInputField.text = _previousInputFieldValue;
            _speedInputField.interactable = true;
         }
      }

      public void OnStartOnPathStartValueToggled(bool startOnPath)
      {
         _manager.SetComponentToStartOnPathStart(startOnPath);   
      }

      public void OnConfirmSettingsButtonPressed()
      {
         _manager.CompleteAnimationSetup();
      }

      public void OnRecordPathButtonPressed()
      {
         _manager.ExitOrthogonalAnimationMode();
         _mainPanel.DisplayStartRecordingInterface();
      }

      public void OnExitOrthogModeButtonPressed()
      {
         _manager.ExitOrthogonalAnimationMode();
         _mainPanel.SetInterfaceState(InterfaceState.SelectMode);
      }

      /// <summary>
      /// Method for updating the UI On Which Components On which the Orthogonal Animation Mode Is Currently Operating
      /// </summary>
      private void OnCurrentAnalysisTargetComponentsChanged(OrthogonalAnimationComponent component, bool isExistingComponent)
      {
         Debug.Log("Component Selected Successfully - Orthogonal Move");
         ClearAnimationRowList();

         if (component != null)
         {
            if (_currentDisplayRow == null)
            {
               // The new row has no parent here; the state handler later moves it into the
               // container of the active page.
               _currentDisplayRow = Instantiate(_rowPrefab);
            }
            _currentDisplayRow.Intialise(component, OrthogonalAnimationObjectDetailsRow.OrthogonalAnimationDisplayRowType.ViewOnlyRow);
            _currentDisplayRow.gameObject.SetActive(true);
         }
         else if(_currentDisplayRow != null)
         {
            _currentDisplayRow.gameObject.SetActive(false);
         }

         if (isExistingComponent)
         {
            // For a component that already has an animation, the dialog is given the manager's
            // ClearSelectedComponent as a callback, so the selection can be dropped from the
            // dialog instead of being overwritten.
            _questionDialog.Show("This component already has an animation setup. Setting up a new animation will erase the original. Would you like to proceed?", QuestionDialogViewModel.Buttons.YesNo,
               null, _manager.ClearSelectedComponent, null);
         }
      }

      /// <summary>
      /// Method for Handling display transitions during the use of the Orthogonal Animation Creator Module
      /// </summary>
      private void OnCurrentOrthogonalAnimationStageChanged(OrthogAnimState state)
      {
         //Mode Select Buttons
         _selectModePage.SetActive(state == OrthogAnimState.InitialSelection);
         _selectComponentPage.SetActive(state == OrthogAnimState.SelectComponent);
         _setStartPositionPage.SetActive(state == OrthogAnimState.SetStartPosition);
         _setEndPositionPage.SetActive(state == OrthogAnimState.SelectEndPosition);
         _otherSettingsPage.SetActive(state == OrthogAnimState.OtherSettings);
         _editListPage.SetActive(state == OrthogAnimState.Edit);
         _endOfSetupPage.SetActive(state == OrthogAnimState.EndConfirmationMode);
         // The back button appears only in InitialSelection, SelectComponent and Edit.
         _backButton.SetActive(state == OrthogAnimState.InitialSelection || 
                               state == OrthogAnimState.SelectComponent ||
                               state == OrthogAnimState.Edit);

         // The grab-mode toggle on the path analysis panel is visible only while the start
         // position is being set.
         PathAnalysisManager.Instance.Panel.SetGrabModeToggleVisibility(state == OrthogAnimState.SetStartPosition);

         switch (state)
         {
            case OrthogAnimState.SelectComponent:
               // Switches the select toggle back on whenever this page is entered, including on
               // return from a later step.
               _selectComponentToggle.SetToggleState(true, false);
               if(_currentDisplayRow != null)
               {
                  _currentDisplayRow.transform.SetParent(_selectComponentRowContainer, false);
               }
               break;
            case OrthogAnimState.SetStartPosition:
               _selectComponentToggle.SetToggleState(false, false);
               // Relies on CurrentComponent being set. This state is reached through
               // SetConfirmComponentSelectionAvailability after a valid component is chosen.
               _manager.CurrentComponent.LinkedComponent.HideBoundingBox();
               if (_currentDisplayRow != null)
               {
                  _currentDisplayRow.transform.SetParent(_setStartPositionRowContainer, false);
               }
               // Stays disabled until UpdateUIOnPositionMoved reports that the component has moved
               // away from its original position.
               _resetStartPositionButton.interactable = false;
               break;
            case OrthogAnimState.SelectEndPosition:
               if (_currentDisplayRow != null)
               {
                  _currentDisplayRow.transform.SetParent(_setEndPositionRowContainer, false);
               }
               // Confirm and reset stay disabled until the component has moved away from its start
               // position, so an end position equal to the start cannot be confirmed.
               _confirmEndPositionButton.interactable = false;
               _resetEndPositionButton.interactable = false;
               break;
            case OrthogAnimState.OtherSettings:
               ResetSettingsPage();
               break;
            case OrthogAnimState.Edit:
               DisplayAnimations();
               break;
            default:
               break;
         }
      }

      /// <summary>
      /// Method for displaying rows of available Orthogonal Animations
      /// </summary>
      private void DisplayAnimations()
      {
         // Shows either the hint and the list, or the empty-state text, depending on whether any
         // animation exists. Each row comes from GetDisplayRow and is added to
         // _displayedAnimationRows so that ClearAnimationRowList can remove it later.
         var animations = _manager.ActiveOrthogonalAnimations;
         bool hasAnimations = animations.Count > 0;

         _editHintText.SetActive(hasAnimations);
         _componentSelectionScrollViewContent.gameObject.SetActive(hasAnimations);
         _noComponentsToEditText.SetActive(!hasAnimations);

         if (hasAnimations)
         {
            foreach (OrthogonalAnimationComponent anim in animations)
            {
               OrthogonalAnimationObjectDetailsRow row = GetDisplayRow(_rowPrefab);
               row.Intialise(anim, OrthogonalAnimationObjectDetailsRow.OrthogonalAnimationDisplayRowType.EditRow);
               row.transform.SetParent(_componentSelectionScrollViewContent, false);
               // Keeps the rows in the same order as the manager's list.
               row.transform.SetAsLastSibling();
               _displayedAnimationRows.Add(row);
            }
         }
      }

      /// <summary>
      /// Trigger Start Position selection phase if component is valid
      /// </summary>
      private void SetConfirmComponentSelectionAvailability(bool validComponent)
      {
         // A valid component moves the flow straight on to setting the start position; an invalid
         // one leaves the state unchanged.
         if (validComponent)
         {
            _manager.SetCurrentState(OrthogAnimState.SetStartPosition);
         }
      }

      /// <summary>
      /// Reset the Settings Page To Default
      /// </summary>
      private void ResetSettingsPage()
      {
         // Restores the defaults each time the settings page opens: start-on-path on and the speed
         // field empty. Clearing the stored value means a later failed parse restores an empty
         // field.
         _startOnPathToggle.isOn = true;
         _speedInputField.interactable = false;
         _speedInputField.text = "";
         _speedInputField.interactable = true;
         _previousInputFieldValue = "";
      }

      /// <summary>
      /// Method for handling UI Updates On Position Move
      /// </summary>
      private void UpdateUIOnPositionMoved(OrthogonalAnimationComponent component)
      {
         // Updates button availability after each move. For example, in SetStartPosition, moving
         // the part away enables the reset button, and moving it back to its original position
         // disables it again. Other states are ignored.
         switch (_manager.OrthogonalAnimationState)
         {
            case OrthogAnimState.SetStartPosition:
               _resetStartPositionButton.interactable = !component.IsCurrentPositionOriginalPosition;
               break;
            case OrthogAnimState.SelectEndPosition:
               bool moveButtonsAvailable = !component.IsCurrentPositionStartPosition;
               _confirmEndPositionButton.interactable = moveButtonsAvailable;
               _resetEndPositionButton.interactable = moveButtonsAvailable;
               break;
         }
      }

      /// <summary>
      /// Rebuilds the edit list from the manager's current animations, so a deleted animation's row
      /// disappears.
      /// </summary>
      private void UpdateAnimationsOnDelete()
      {
         ClearAnimationRowList();
         DisplayAnimations();
      }
   }
}
