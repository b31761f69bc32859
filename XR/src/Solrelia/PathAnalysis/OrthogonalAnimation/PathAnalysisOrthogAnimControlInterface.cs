/*
 * Provides the playback screen for finished animations. A list page shows one control row per
 * active animation, and an individual page shows the chosen one. Pressing a row calls the
 * manager's ComponentToAnimateSelected, whose event returns here, hides the list, shows a
 * view-only row and ties the slider to that component's elapsed-time updates. The buttons forward
 * to the manager's all-animation or current-animation methods. Back and exit clear the manager's
 * current component and detach the slider.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    public class PathAnalysisOrthogAnimControlInterface : OrthogonalAnimationDisplayManager
    {
        [SerializeField]
        private Transform _componentSelectionScrollViewContent;
        [SerializeField]
        private GameObject _listControlsPage;
        [SerializeField]
        private GameObject _individualControlsPage;
        [SerializeField]
        private Transform _individialRowContainer;
        [SerializeField]
        private Toggle _loopToggle;
        [SerializeField]
        private Slider _animationControlBar;
        [SerializeField]
        private GameObject _noComponentsToEditText;
        [SerializeField]
        private OrthogonalAnimationObjectDetailsRow _rowPrefab;
        
        private OrthogonalAnimationManager _manager;
        private OrthogonalAnimationComponent _controlledComponent;
        private OrthogonalAnimationObjectDetailsRow _selectedAnimationRow;
        private bool _isInitialised;

        /// <summary>
        /// Subscribes only once. OrthogonalAnimationManager.Initialise must have run first so that
        /// Instance is set.
        /// </summary>
        public override void Initialise()
        {
            if (!_isInitialised)
            {
                _manager = OrthogonalAnimationManager.Instance;
                _isInitialised = true;
                _manager.CurrentOrthogonalAnimationControlTargetChanged += ComponentAnimationToControlSelected;
                base.Initialise();
            }
        }

        protected override void OnDestroy()
        {
            ClearAnimationRowList();
            base.OnDestroy();
            Destroy(_selectedAnimationRow);
            // Unsubscribes so the manager's event no longer calls into this destroyed object.
            _manager.CurrentOrthogonalAnimationControlTargetChanged -= ComponentAnimationToControlSelected;
        }

        /// <summary>
        /// Builds one AnimationControlRow per active animation, in list order. With none, the
        /// scroll content is hidden and the empty message is shown instead.
        /// </summary>
        public void DisplayAnimations()
        {
            _listControlsPage.SetActive(true);
            _individualControlsPage.SetActive(false);

            List<OrthogonalAnimationComponent> animations = _manager.ActiveOrthogonalAnimations;

            bool hasActiveComponents = animations.Count > 0;
            _componentSelectionScrollViewContent.gameObject.SetActive(hasActiveComponents);
            _noComponentsToEditText.SetActive(!hasActiveComponents);

            if (hasActiveComponents)
            {
                foreach (OrthogonalAnimationComponent component in animations)
                {
                    OrthogonalAnimationObjectDetailsRow row = GetDisplayRow(_rowPrefab);
                    row.Intialise(component, OrthogonalAnimationObjectDetailsRow.OrthogonalAnimationDisplayRowType.AnimationControlRow);
                    // worldPositionStays false keeps the prefab's local layout under the scroll
                    // content.
                    row.transform.SetParent(_componentSelectionScrollViewContent, false);
                    row.transform.SetAsLastSibling();
                    _displayedAnimationRows.Add(row);
                }
            }
        }

        public void SkipAllToStartButtonPressed()
        {
            _manager.AllAnimationsToStart();
        }

        public void SkipAllToEndButtonPressed()
        {
            _manager.AllAnimationsToEnd();
        }

        public void PlayAllButtonPressed()
        {
            _manager.PlayAllAnimations();
        }

        public void PauseAllButtonPressed()
        {
            _manager.PauseAllAnimations();
        }

        public void SkipToStartButtonPressed()
        {
            _manager.CurrentAnimationToStart();
        }

        public void SkipToEndButtonPressed()
        {
            _manager.CurrentAnimationToEnd();
        }

        public void PlayButtonPressed()
        {
            _manager.PlayCurrentAnimation();
        }

        public void PauseButtonPressed()
        {
            _manager.PauseCurrentAnimation();
        }

        public void BackButtonPressed()
        {
            // When the manager had a current component, its clear event runs
            // ComponentAnimationToControlSelected with null, which clears the old rows before
            // DisplayAnimations rebuilds them.
            ClearComponents();
            DisplayAnimations();
        }

        public void ExitButtonPressed()
        {
            ClearComponents();
            ClearAnimationRowList();
        }

        public void LoopToggleValueChanged(bool shouldLoop)
        {
            _manager.CurrentAnimationLoopToggled(shouldLoop);
        }

        public void AnimationSliderValueChanged(float value)
        {
            // The slider value is passed to SkipToSpecifiedValue.
            _manager.CurrentAnimationSkipToSpecifiedTime(value);
        }

        /// <summary>
        /// Called from the manager's control-target event. A component opens the individual page;
        /// null hides the row and detaches the slider from the previously controlled component. The
        /// row list is cleared in both cases.
        /// </summary>
        private void ComponentAnimationToControlSelected(OrthogonalAnimationComponent component)
        {
            ClearAnimationRowList();

            if (component != null)
            {
                _listControlsPage.SetActive(false);
                _individualControlsPage.SetActive(true);

                // One view-only row is created on first use and reused afterwards.
                if (_selectedAnimationRow == null)
                {
                    _selectedAnimationRow = Instantiate(_rowPrefab);
                }

                _selectedAnimationRow.Intialise(component, OrthogonalAnimationObjectDetailsRow.OrthogonalAnimationDisplayRowType.ViewOnlyRow);
                _selectedAnimationRow.transform.SetParent(_individialRowContainer, false);
                _selectedAnimationRow.gameObject.SetActive(true);

                // Set without notify, so syncing the toggle does not call LoopToggleValueChanged
                // back.
                _loopToggle.SetIsOnWithoutNotify(component.ShouldLoop);

                component.OnTimeElapsedUpdated += SetSliderValue;
                // Called after subscribing, so any value it reports through OnTimeElapsedUpdated
                // reaches the slider.
                component.UpdateSlider();
            }
            else
            {
                if (_selectedAnimationRow != null)
                {
                    _selectedAnimationRow.gameObject.SetActive(false);
                }

                if (_controlledComponent != null)
                {
                    _controlledComponent.OnTimeElapsedUpdated -= SetSliderValue;
                }
            }

            // Recorded last so the null branch above can still reach the previous component.
            _controlledComponent = component;
        }

        private void SetSliderValue(float value)
        {
            // Set without notify, so playback updates do not trigger AnimationSliderValueChanged
            // and seek the animation.
            _animationControlBar.SetValueWithoutNotify(value);
        }

        /// <summary>
        /// The manager's clear may already hide the row and unsubscribe through its event. These
        /// explicit steps cover the case where the manager had no current component.
        /// </summary>
        private void ClearComponents()
        {
            _manager.ClearComponent();

            if (_selectedAnimationRow != null)
            {
                _selectedAnimationRow.gameObject.SetActive(false);
            }

            if (_controlledComponent != null)
            {
                _controlledComponent.OnTimeElapsedUpdated -= SetSliderValue;
            }

            _controlledComponent = null;
        }
    }
}
