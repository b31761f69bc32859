/*
 * Desktop preview row that adds a progress slider, a blocking progress panel and a quick
 * play/pause button container to the shared row logic. It only refreshes the button when the
 * quick-button state computed by the base class actually changes. It also hides the container
 * entirely when the user is not in control.
 */
using UnityEngine;
using UnityEngine.UI;
using XR.General;


namespace XR.Animation
{
    public class AnimationPreviewRow : BaseAnimationPreviewRow
    {
        [Header("Additions for Desktop")] 
        [SerializeField] private Slider _progressBar = null;
        [SerializeField] private ProgressPanelViewModel _blockingProgressPanel = default;
        [SerializeField] private ErrorPanelViewModel _blockingErrorPanel = default;
        [SerializeField] private GameObject _playPauseButtonContainer = null;

        public ProgressPanelViewModel ProgressPanelVM => _blockingProgressPanel;
        public ErrorPanelViewModel ErrorPanelVM => _blockingErrorPanel;

        public void DestroyPreviewRow()
        {
            // This only unsubscribes the row's event handlers; destroying the GameObject is left
            // to the caller.
            OnDestroy();
        }

        protected override void OnAnimationPlaybackModeChanged(AnimationPlaybackMode newPlaybackMode)
        {
            // The state is captured before the base recomputes it. Because it starts as Undefined,
            // which the base never assigns, the first call always refreshes the button.
            QuickPlayPauseButtonState oldQuickPlayPauseButtonState = _currentQuickPlayPauseButtonState; 
            
            base.OnAnimationPlaybackModeChanged(newPlaybackMode);
            
            if (_currentQuickPlayPauseButtonState != oldQuickPlayPauseButtonState)
            {
                UpdateQuickPlayPauseButton();
            }
        }

        protected override void OnAnimationPlaybackAvailableStateChanged(bool playbackAvailable)
        {
            // The blocking panel covers the row while playback is unavailable and is hidden once
            // it becomes available.
            _blockingProgressPanel.gameObject.SetActive(!playbackAvailable);
            base.OnAnimationPlaybackAvailableStateChanged(playbackAvailable);
        }

        protected override void SetProgress(float value)
        {
            _progressBar.value = value;
        }
        private void UpdateQuickPlayPauseButton()
        {
            _playPauseButtonContainer.SetActive(_currentQuickPlayPauseButtonState != QuickPlayPauseButtonState.NotInControl);
            // A paused animation shows the play sprite, so the button always offers the opposite
            // action.
            SetPlayPauseImage(_currentQuickPlayPauseButtonState == QuickPlayPauseButtonState.Paused);
        }
    }
}
