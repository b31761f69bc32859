/*
 * Binds one list row to one animation controller and keeps its name, progress and quick play/pause
 * button in step with it. OnInstantiate caches the manager singleton, its interface panel and the
 * controller's view model. It then subscribes to the manager's in-control event and four
 * controller events. The two link flags make OnDestroy unsubscribe once, whether Unity or
 * DestroyPreviewRow calls it. The quick-button state combines in-control status with the playback
 * mode, and subclasses supply the progress display and can react to state changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.Animation
{
    public abstract class BaseAnimationPreviewRow : MonoBehaviour
    {
        [SerializeField] private TMP_Text _animationNameText = null;

        [Header("Quick Play/Pause Button")]
        [SerializeField] private Image _playPauseButtonImage = null;
        [SerializeField] private Sprite _playSprite          = null;
        [SerializeField] private Sprite _pauseSprite         = null;

        [Header("Serialized for Debug")]
        [SerializeField] private IAnimationController _linkedAnimationExperience;
        protected               IAnimationManager  _animManager;
        private                 IAnimationUI       _animationInterfacePanel;
        private                 AnimationViewModel _animVM;
        /// <summary>
        /// These flags record live subscriptions so that a second OnDestroy does nothing.
        /// </summary>
        private                 bool               _statusLinked;
        private                 bool               _experienceLinked;

        /// <summary>
        /// This stays Undefined only until OnInstantiate first computes the state, and it is never
        /// set back.
        /// </summary>
        protected QuickPlayPauseButtonState             _currentQuickPlayPauseButtonState = QuickPlayPauseButtonState.Undefined;

#region Initialisation

        public void OnInstantiate(IAnimationController animationExperience)
        {
            // The manager singleton must already exist when a row is instantiated, since all later
            // steps read from it.
            _animManager = BaseAnimationManager.Instance;
            _linkedAnimationExperience = animationExperience;
            _animationInterfacePanel = _animManager.InterfacePanel;
            _animVM = animationExperience.AnimationVM;

            _animManager.InControlStatusChanged += OnInControlStatusChanged;
            _statusLinked = true;

            _linkedAnimationExperience.AnimationFrameChanged         += OnAnimationFrameChanged;
            _linkedAnimationExperience.AnimationPlaybackModeChanged  += OnAnimationPlaybackModeChanged;
            _linkedAnimationExperience.AnimationPlaybackReadyStateChanged += OnAnimationPlaybackAvailableStateChanged;
            _linkedAnimationExperience.AnimationFramesetChanged      += OnAnimationFramesetChanged;
            _experienceLinked = true;

            // These seed the progress and button state from the current view model so the row is
            // correct before any event fires. The name text is only set when playback becomes
            // available or the frameset changes.
            UpdateProgressBar();
            OnAnimationPlaybackModeChanged(_animVM.CurrentPlaybackMode);
        }

#endregion

        protected void OnDestroy()
        {
            if (_statusLinked && (_animManager != null))
            {
                _animManager.InControlStatusChanged -= OnInControlStatusChanged;
                _statusLinked = false;
            }

            if (_experienceLinked && (_linkedAnimationExperience != null))
            {
                _linkedAnimationExperience.AnimationFrameChanged -= OnAnimationFrameChanged;
                _linkedAnimationExperience.AnimationPlaybackModeChanged -= OnAnimationPlaybackModeChanged;
                _linkedAnimationExperience.AnimationPlaybackReadyStateChanged -= OnAnimationPlaybackAvailableStateChanged;
                _linkedAnimationExperience.AnimationFramesetChanged -= OnAnimationFramesetChanged;
                _experienceLinked = false;
            }
        }

        public void OnRowButtonPressed()
        {
            _animationInterfacePanel.AnimationRowSelected(_linkedAnimationExperience);
        }

        private void OnInControlStatusChanged(bool inControl)
        {
            // A change in control recomputes the button from the current mode, because the mode
            // itself has not changed.
            OnAnimationPlaybackModeChanged(_animVM.CurrentPlaybackMode);
        }

        private void OnAnimationFrameChanged()
        {
            UpdateProgressBar();
        }

        /// <summary>
        /// None (stopped) and Pause both show as Paused, and every other mode shows as Playing. When not in
        /// control, the state is always NotInControl, whatever the mode is.
        /// </summary>
        protected virtual void OnAnimationPlaybackModeChanged(
            AnimationPlaybackMode newPlaybackMode)
        {
            if (_animManager.IsInControl)
            {
                if (newPlaybackMode == AnimationPlaybackMode.None ||
                    newPlaybackMode == AnimationPlaybackMode.Pause)
                {
                    _currentQuickPlayPauseButtonState =
                        QuickPlayPauseButtonState.Paused;
                }
                else
                {
                    _currentQuickPlayPauseButtonState =
                        QuickPlayPauseButtonState.Playing;
                }
            }
            else
            {
                _currentQuickPlayPauseButtonState = QuickPlayPauseButtonState.NotInControl;
            }
        }

        protected virtual void OnAnimationPlaybackAvailableStateChanged(bool playbackAvailable)
        {
            // The name is refreshed only when playback becomes available, so going unavailable
            // keeps the old text.
            if (playbackAvailable)
            {
                UpdateTextElements();
            }
        }

        private void OnAnimationFramesetChanged(int newFramesetIndex)
        {
            UpdateProgressBar();
            UpdateTextElements();
        }

        private void UpdateTextElements()
        {
            _animationNameText.text = _linkedAnimationExperience.ModelDisplayName;
        }

        private void UpdateProgressBar()
        {
            // For example, frame 30 of 120 gives 0.25. The float cast avoids integer division,
            // which would give 0, and a FrameCount of 0 yields 0 rather than dividing by zero.
            SetProgress(_animVM.FrameCount > 0
                ? (float)_animVM.CurrentFrame / _animVM.FrameCount
                : 0.0f);
        }

        public void OnQuickPlayPauseButtonPressed()
        {
            // Undefined falls through every case and does nothing.
            switch (_currentQuickPlayPauseButtonState)
            {
                case QuickPlayPauseButtonState.Paused:
                {
                    _animVM.Play();
                }
                    break;
                case QuickPlayPauseButtonState.Playing:
                {
                    _animVM.Pause();
                }
                    break;
                case QuickPlayPauseButtonState.NotInControl:
                {
                    // The desktop row hides the button container in this state, so this branch
                    // only logs.
                    Debug.LogError("SOMEHOW PRESSED QUICK BUTTON WHEN NOT IN CONTROL");
                }
                    break;
            }
        }


#region Shared Functions

        protected enum QuickPlayPauseButtonState
        {
            NotInControl,
            Paused,
            Playing,
            Undefined
        }

        protected void SetPlayPauseImage(bool isShowingPlay)
        {
            // Passing true shows the play sprite.
            _playPauseButtonImage.sprite = isShowingPlay ? _playSprite : _pauseSprite;
        }


#endregion



        /// <summary>
        /// The value is a 0 to 1 fraction of the current frameset.
        /// </summary>
        protected abstract void SetProgress(float value);
    }
}
