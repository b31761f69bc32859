/*
 * Drives the on-screen pages of the component manipulation analysis mode from the state and events
 * of the ComponentManipulationAnalysisManager singleton. The first DisplayInitialView call
 * subscribes to the manager's events and adds the select toggle to the layout toggle group. After
 * that, state changes switch which page is visible, and selection changes rebuild the component
 * list. Each analysis target keeps one cached display row, which is moved between the selection
 * and start-position scroll views instead of being recreated. The button callbacks only forward to
 * the manager, so they rely on DisplayInitialView having run first to set _manager.
 */
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using Solrelia.InteractionMenu;
using Solrelia.PathAnalysis.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis
{
    public class PathAnalysisCMAModeInterface : MonoBehaviour
	{
        [Header("Select Component page")]
        [SerializeField]
		GameObject _selectComponentPage;

		[SerializeField]
		InteractionMenuToggle _selectComponentToggle;

		[SerializeField]
		Button _confirmComponentSelectionButton;

		[SerializeField]
		CanvasGroup _confirmComponentSelectionButtonCG;

		[SerializeField]
		GameObject _noSelectionContainer;

		[SerializeField]
		GameObject _scrollViewContainer;

		[SerializeField]
		Transform _componentSelectionScrollViewContent;

		[SerializeField]
		PathAnalysisTargetDetailsRow _analysisTargetDetailsRow;

		[Header("Set Start Position page")]
		[SerializeField]
		GameObject _setStartPositionPage;

		[SerializeField]
		Transform _selectedComponentsScrollViewContent;

		[SerializeField]
		Sprite _defaultThumbnailImage;

		[SerializeField]
		ButtonBehaviour _resetPositionButton;

		[SerializeField]
		ButtonBehaviour _confirmStartPositionButton;

		[Header("Ready To Move to End page")]
		[SerializeField]
		GameObject _readyToMoveToEndPointPage;

		[Header("Manipulating Component page")]
		[SerializeField]
		GameObject _manipulatingComponentPage;

		[Header("Manipulation Complete page")]
		[SerializeField]
		GameObject _manipulationCompletePage;

		/// <summary>
		/// Assigned only in Initialise. Every callback that reads it, including
		/// UpdateButtonsAvailability and the button handlers, fails until DisplayInitialView has
		/// run.
		/// </summary>
		ComponentManipulationAnalysisManager _manager;
		/// <summary>
		/// Kept so that OnDestroy removes the toggle from the same group key it was added to.
		/// </summary>
		string _layoutsActionKey;

		bool _hasInitialised;

		/// <summary>
		/// The flag keeps repeated DisplayInitialView calls from subscribing a handler twice. A
		/// duplicate subscription would make every manager event fire that handler twice.
		/// </summary>
		void Initialise()
        {
            if (!_hasInitialised)
            {
                _manager = ComponentManipulationAnalysisManager.Instance;
                _manager.CurrentCMAStateChanged += OnCurrentCMAStateChanged;
                _manager.CurrentAnalysisTargetComponentsChanged += OnCurrentAnalysisTargetComponentsChanged;
                _manager.CurrentAnalysisTargetComponentHasMoved += OnCurrentAnalysisTargetComponentHasMoved;
                _manager.ValidAnalysisTargetComponentsStateChanged += SetConfirmComponentSelectionAvailability;

                _layoutsActionKey = InteractionMenuLayoutManager.Instance.LayoutActiveActionToggleGroupKey;
                _selectComponentToggle.SetInteractionToggleGroupKey(_layoutsActionKey);
                InteractionMenuManager.Instance.AddToInteractionToggleGroup(_layoutsActionKey, _selectComponentToggle);

                _hasInitialised = true;
            }
        }

        /// <summary>
        /// The unsubscribes matter because the manager's events would otherwise keep calling into
        /// this destroyed object. Nothing is undone if Initialise never ran.
        /// </summary>
        void OnDestroy()
		{
            if (_hasInitialised)
			{
                if (_manager != null)
                {
                    _manager.CurrentCMAStateChanged -= OnCurrentCMAStateChanged;
                    _manager.CurrentAnalysisTargetComponentsChanged -= OnCurrentAnalysisTargetComponentsChanged;
                    _manager.CurrentAnalysisTargetComponentHasMoved -= OnCurrentAnalysisTargetComponentHasMoved;
                    _manager.ValidAnalysisTargetComponentsStateChanged -= SetConfirmComponentSelectionAvailability;
                }

                InteractionMenuManager.Instance.RemoveFromInteractionToggleGroup(_layoutsActionKey, _selectComponentToggle);
            }
		}

		public void DisplayInitialView()
		{
            Initialise();
            _selectComponentToggle.SetToggleState(true, false);
        }

        /// <summary>
        /// Both containers are hidden first so that exactly one ends up visible. An empty list
        /// shows the placeholder and returns without touching rows already parented in the scroll
        /// view.
        /// </summary>
        public void OnCurrentAnalysisTargetComponentsChanged (System.Collections.Generic.List<AnalysisTargetComponent> analysisTargets)
		{
			// turn on the right view depending on if there is a selection
			_noSelectionContainer.SetActive(false);
			_scrollViewContainer.SetActive(false);

			if (analysisTargets.Count == 0)
			{
				_noSelectionContainer.SetActive(true);
				return;
			}

			_scrollViewContainer.SetActive(true);
			SetAnalysisTargetViewEntries(analysisTargets, _componentSelectionScrollViewContent);
		}

		public void OnCurrentAnalysisTargetComponentHasMoved (AnalysisTargetComponent movedComponent)
        {
			UpdateButtonsAvailability();
        }

		/// <summary>
		/// Reset stays usable until every target sits at its end pose, while confirm is blocked as
		/// soon as any one target does. For example, with two targets and one at its end, reset is
		/// enabled and confirm is disabled.
		/// </summary>
		public void UpdateButtonsAvailability()
        {
			_resetPositionButton.interactable = !_manager.AllTargetsAtEndPositionAndRotation();
			_confirmStartPositionButton.interactable = !_manager.AnyTargetsAtEndPositionAndRotation();
		}

		public void PageBackRequested()
        {
			Debug.LogError("Do some handling for going back a page here");
        }

		void OnCurrentCMAStateChanged(CMAState state)
		{
			SetInterfaceForCurrentState(state);
		}

		/// <summary>
		/// Each page is active only for its matching state, so a state not listed here hides all
		/// five pages.
		/// </summary>
		void SetInterfaceForCurrentState(CMAState state)
		{
			_selectComponentPage.SetActive(state == CMAState.SelectComponent);
			_setStartPositionPage.SetActive(state == CMAState.SetStartPosition);
			_readyToMoveToEndPointPage.SetActive(state == CMAState.ReadyToMoveToEnd);
			_manipulatingComponentPage.SetActive(state == CMAState.ManipulatingComponent);
			_manipulationCompletePage.SetActive(state == CMAState.ManipulationSuccessfullyComplete);

			// The two list states rebuild rows inside their own page's scroll view, and that
			// rebuild also pushes the state to each target. Every other state pushes the state to
			// the targets directly.
			switch (state)
			{
				case CMAState.SelectComponent:
					_selectComponentToggle.SetToggleState(true, false);
					SetAnalysisTargetViewEntries(_manager.CurrentAnalysisTargets, _componentSelectionScrollViewContent);
					break;
				case CMAState.SetStartPosition:
					UpdateButtonsAvailability();
					_selectComponentToggle.SetToggleState(false, false);
					SetAnalysisTargetViewEntries(_manager.CurrentAnalysisTargets, _selectedComponentsScrollViewContent);
					break;
				default:
                    foreach (AnalysisTargetComponent analysisTargetComponent in _manager.CurrentAnalysisTargets)
                    {
						analysisTargetComponent.SetCMAState(state);
                    }
					break;
			}
		}

		#region Button Callbacks

		public void OnSelectComponentToggleValueChanged(bool isOn)
        {
			_manager.SetLayoutPartSelectEnabled(isOn);
		}

		public void OnExitCMAModeButtonPressed()
        {
			_manager.ExitCMAMode();
		}

		public void OnConfirmComponentSelectionButtonPressed()
        {
			_manager.SetCurrentState(CMAState.SetStartPosition);
		}

		public void OnClearSelectedComponentButtonPressed()
        {
			_manager.ClearCurrentAnalysisTargets();
		}

		public void OnResetSelectedComponentPositionButtonPressed()
        {
			_manager.ResetAnalysisTargetsPositions();
		}

		public void OnConfirmComponentStartPositionButtonPressed()
        {
			_manager.ConfirmAnalysisTargetsStartPositions();
		}

		public void OnEditStartPositionButtonPressed()
        {
			_manager.ReturnToEditStartPositionMode();
		}

		public void OnUsePathAnalysisModeButtonPressed()
        {
			_manager.UsePathAnalysisRequested();
		}

		public void OnRestartAttemptButtonPressed()
        {
			_manager.RestartCurrentAttempt();
		}

		public void OnDoneButtonPressed()
        {
			_manager.ClearCurrentAnalysisTargets();
		}

		#endregion

		/// <summary>
		/// Half alpha dims the button so its disabled state is visible, alongside blocking
		/// interaction.
		/// </summary>
		void SetConfirmComponentSelectionAvailability(bool available)
        {
			_confirmComponentSelectionButton.interactable = available;
			_confirmComponentSelectionButtonCG.alpha = available ? 1f : 0.5f;
		}

		/// <summary>
		/// Rows are created lazily, once per target, and stored on the target through
		/// LinkedDisplayRow. Later calls reuse and reparent that same row, so it moves from the
		/// selection list to the start-position list without being duplicated. Rows are never
		/// removed here, only added or moved.
		/// </summary>
		void SetAnalysisTargetViewEntries(System.Collections.Generic.List<AnalysisTargetComponent> analysisTargets, Transform scrollViewContent)
		{
			foreach (AnalysisTargetComponent analysisTarget in analysisTargets)
			{
				PathAnalysisTargetDetailsRow analysisTargetView = analysisTarget.LinkedDisplayRow;
				if (analysisTargetView == null)
				{
					analysisTargetView = Instantiate<PathAnalysisTargetDetailsRow>(_analysisTargetDetailsRow);
					analysisTargetView.SetLinkedContent(analysisTarget);
					analysisTarget.SetLinkedDisplayRowEntry(analysisTargetView);
					// The row is read back from the target, so the local variable refers to
					// whatever the target actually stored.
					analysisTargetView = analysisTarget.LinkedDisplayRow;
				}

				// Passing false keeps the row's local transform, so it lays out relative to the
				// new content rather than keeping its old world position.
				analysisTargetView.transform.SetParent(scrollViewContent, false);

				// Each target receives the manager's current state, which keeps its row in step
				// with the page it is now shown on.
				analysisTarget.SetCMAState(_manager.CurrentCMAState);
			}
		}
    }
}
