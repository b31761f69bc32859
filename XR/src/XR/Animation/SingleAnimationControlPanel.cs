/*
 * Binds one animation's playback controls, scrub bar, frame counters and frameset dropdown to the
 * current animation view model through hooks that the base panel calls. Whether the controls
 * respond is driven by the animation manager's in-control flag. UpdateCurrentAction reflects the
 * current playback mode in the buttons. The frameset dropdown sends a selection to the view model
 * only while in control. When not in control, it only mirrors frameset changes reported by the
 * view model.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.Animation
{
    public class SingleAnimationControlPanel : BaseSingleAnimationControlPanel
    {
        [SerializeField]
        private CanvasGroup _canvasGroup;
        [SerializeField]
        private Slider _scrubbingBar;

        [Header("Single Animation Controls")]
        [SerializeField]
        private ButtonBehaviour _fastRewindButton;
        [SerializeField]
        private ButtonBehaviour _rewindButton;
        [SerializeField]
        private ButtonBehaviour _previousFrameButton;
        [SerializeField]
        private ButtonBehaviour _pauseButton;
        [SerializeField]
        private ButtonBehaviour _nextFrameButton;
        [SerializeField]
        private ButtonBehaviour _playButton;
        [SerializeField]
        private ButtonBehaviour _fastForwardButton;
        [SerializeField]
        private ButtonBehaviour _beginningButton;
        [SerializeField]
        private ButtonBehaviour _endButton;
        [SerializeField]
        private ButtonBehaviour _loopButton;
        [SerializeField]
        private TextMeshProUGUI _currentFrameText;
        [SerializeField]
        private TextMeshProUGUI _maxFrameText;

        [Header("Frameset Picker")]
        [SerializeField]
        private TMP_Dropdown _framesetPickerDropdown;
        [SerializeField]
        private GameObject _framesetPickerDropdownArrowGraphic;

        /// <summary>
        /// Replaces all dropdown options with the definition's frameset names. The dropdown is
        /// interactable only with two or more options, and its arrow also needs control. The value
        /// is set last so that it indexes the freshly built option list.
        /// </summary>
        protected override void PrepareAnimationPicker()
        {
            _framesetPickerDropdown.options.Clear();

            _framesetPickerDropdown.AddOptions(new System.Collections.Generic.List<string>(_currentAnimationVM.AnimationDef.GetFramsetNames()));
            _framesetPickerDropdown.interactable = _framesetPickerDropdown.options.Count > 1;

            _framesetPickerDropdownArrowGraphic.SetActive(_animManager.IsInControl && _framesetPickerDropdown.options.Count > 1);

            _framesetPickerDropdown.value = _currentAnimationVM.CurrentFramesetIndex;
        }

        /// <summary>
        /// The canvas group and each ButtonBehaviour's enabled flag follow control. This enabled
        /// flag is separate from the per-mode interactable flags set in UpdateCurrentAction.
        /// </summary>
        protected override void InControlStatusChangedHandler(bool inControl)
        {
            _canvasGroup.interactable = inControl;
            SetAllButtonBehavioursEnabledState(inControl);

            if (_framesetPickerDropdownArrowGraphic != null)
            {
                _framesetPickerDropdownArrowGraphic.SetActive(inControl && _framesetPickerDropdown.options.Count > 1);
            }
        }

        protected override void AnimationFramesetChangedHandler(int newFramesetIndex)
        {
            base.AnimationFramesetChangedHandler(newFramesetIndex);

            // Only a client that is not in control copies the new index into the dropdown.
            // OnFramesetPickerDropdownValueChanged then ignores the resulting value change, so
            // nothing is sent back to the view model.
            if (!_animManager.IsInControl)
            {
                _framesetPickerDropdown.value = newFramesetIndex;
            }
        }

        protected override void AnimationLoopEnabledChangedHandler(bool newLoopEnabled)
        {
            // Writes isOn only when it differs from the view model's loop state.
            if (_loopButton.ToggleButton.isOn != newLoopEnabled)
                _loopButton.ToggleButton.isOn = newLoopEnabled;
        }

        private void SetAllButtonBehavioursEnabledState(bool buttonBehaviourEnabled)
        {
            _fastRewindButton.enabled = buttonBehaviourEnabled;
            _rewindButton.enabled = buttonBehaviourEnabled;
            _previousFrameButton.enabled = buttonBehaviourEnabled;
            _pauseButton.enabled = buttonBehaviourEnabled;
            _nextFrameButton.enabled = buttonBehaviourEnabled;
            _playButton.enabled = buttonBehaviourEnabled;
            _fastForwardButton.enabled = buttonBehaviourEnabled;
            _beginningButton.enabled = buttonBehaviourEnabled;
            _endButton.enabled = buttonBehaviourEnabled;
            _loopButton.enabled = buttonBehaviourEnabled;
        }

        /// <summary>
        /// Each mode button is made non-interactable while its own mode is active, so the active
        /// action reads as selected. For example, in Play only the play button is disabled. Pause
        /// is also disabled in None.
        /// </summary>
        protected override void UpdateCurrentAction()
        {
            AnimationPlaybackMode playbackMode = _currentAnimationVM.CurrentPlaybackMode;

            _fastRewindButton.interactable = playbackMode != AnimationPlaybackMode.FastRewind;
            _rewindButton.interactable = playbackMode != AnimationPlaybackMode.Rewind;
            _previousFrameButton.interactable = playbackMode != AnimationPlaybackMode.Previous;
            _pauseButton.interactable = playbackMode != AnimationPlaybackMode.Pause && playbackMode != AnimationPlaybackMode.None;
            _nextFrameButton.interactable = playbackMode != AnimationPlaybackMode.Next;
            _playButton.interactable = playbackMode != AnimationPlaybackMode.Play;
            _fastForwardButton.interactable = playbackMode != AnimationPlaybackMode.FastForward;

            _loopButton.ToggleButton.isOn = _currentAnimationVM.LoopEnabled;

            // While paused, the scrub bar and the frame texts are refreshed from the view model's
            // current frame.
            if (playbackMode == AnimationPlaybackMode.Pause)
            {
                UpdateProgressBar();
            }
        }

        protected override void UpdateProgressBar()
        {
            // maxValue is written before value because a Slider clamps value to its range. For
            // example, with an old max of 50, a frame count of 120 and a current frame of 100, the
            // bar shows 100 rather than 50.
            if (_scrubbingBar.maxValue != _currentAnimationVM.FrameCount)
            {
                _scrubbingBar.maxValue = _currentAnimationVM.FrameCount;
            }
            _scrubbingBar.value = _currentAnimationVM.CurrentFrame;

            _currentFrameText.text = _currentAnimationVM.CurrentFrame.ToString();
            _maxFrameText.text = _currentAnimationVM.FrameCount.ToString();
        }

        public void OnFramesetPickerDropdownValueChanged()
        {
            // Forwards the selection only while in control, so values set by
            // AnimationFramesetChangedHandler are not echoed back.
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.ChangeSelectedAnimationFrameset(_framesetPickerDropdown.value);
            }
        }
    }
}
