/*
 * Base for the panel that controls one animation at a time. Initialise subscribes once to the
 * manager's in-control event and can run from either Start or DisplayAnimation. DisplayAnimation
 * unlinks any previous animation, subscribes to the new controller's four events and then calls
 * the abstract hooks so the subclass can draw the picker, progress and current action. Transport
 * buttons forward to the view model only while in control. OnDestroy removes both the manager and
 * controller subscriptions.
 */
using UnityEngine;

namespace XR.Animation
{
    public abstract class BaseSingleAnimationControlPanel : MonoBehaviour
    {
        /// <summary>
        /// This is null when nothing is displayed, and the button handlers read the view model, so
        /// they need a displayed animation.
        /// </summary>
        private   IAnimationController _currentAnimationExperience;
        public IAnimationController    CurrentAnimationExperience => _currentAnimationExperience;

        protected IAnimationManager  _animManager;
        protected AnimationViewModel _currentAnimationVM;

        private bool _hasInitialised;

        protected abstract void PrepareAnimationPicker();
        protected abstract void InControlStatusChangedHandler(bool inControl);
        protected abstract void AnimationLoopEnabledChangedHandler(bool newLoopEnabled);
        protected abstract void UpdateCurrentAction();
        protected abstract void UpdateProgressBar();

        private void Start()
        {
            // The guard in Initialise keeps this from subscribing twice when DisplayAnimation
            // already ran.
            Initialise();
        }

        public void Initialise()
        {
            if (_hasInitialised) return;
            _animManager = BaseAnimationManager.Instance;
            _animManager.InControlStatusChanged += InControlStatusChangedHandler;
            // The handler runs once with the current status so the subclass starts in the right
            // state.
            InControlStatusChangedHandler(_animManager.IsInControl);
            _hasInitialised = true;
        }

        private void OnDestroy()
        {
            if (_animManager != null)
            {
                _animManager.InControlStatusChanged -= InControlStatusChangedHandler;
            }
            UnlinkCurrentAnimation();
        }

        public void DisplayAnimation(IAnimationController animationExperience)
        {
            // The interface panel calls DisplayAnimation before activating this panel, so Start
            // may not have run yet.
            Initialise();
            // Unlinking first keeps handlers from stacking. Showing the same animation twice
            // without this step would subscribe every handler twice.
            UnlinkCurrentAnimation();

            _currentAnimationExperience = animationExperience;
            _currentAnimationVM = animationExperience.AnimationVM;

            _currentAnimationExperience.AnimationFrameChanged        += AnimationFrameChangedHandler;
            _currentAnimationExperience.AnimationPlaybackModeChanged += AnimationPlaybackModeChangedHandler;
            _currentAnimationExperience.AnimationFramesetChanged     += AnimationFramesetChangedHandler;
            _currentAnimationExperience.AnimationLoopEnabledChanged  += AnimationLoopEnabledChangedHandler;

            // The hooks run after the fields are set, because they read the current view model.
            PrepareAnimationPicker();
            UpdateProgressBar();
            UpdateCurrentAction();
        }

        public void UnlinkCurrentAnimation()
        {
            if (_currentAnimationExperience != null)
            {
                _currentAnimationExperience.AnimationFrameChanged -= AnimationFrameChangedHandler;
                _currentAnimationExperience.AnimationPlaybackModeChanged -= AnimationPlaybackModeChangedHandler;
                _currentAnimationExperience.AnimationFramesetChanged -= AnimationFramesetChangedHandler;
                _currentAnimationExperience.AnimationLoopEnabledChanged -= AnimationLoopEnabledChangedHandler;
                // Clearing both fields makes a later unlink a no-op.
                _currentAnimationExperience = null;
                _currentAnimationVM = null;
            }
        }

        private void AnimationFrameChangedHandler()
        {
            UpdateProgressBar();
        }

        private void AnimationPlaybackModeChangedHandler(
            AnimationPlaybackMode newPlaybackMode)
        {
            UpdateCurrentAction();
        }

        protected virtual void AnimationFramesetChangedHandler(
            int newFramesetIndex)
        {
            UpdateProgressBar();
        }

        public void OnFastRewindButtonPressed()
        {
            // Every transport button is ignored while the user is not in control.
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.FastRewind();
            }
        }

        public void OnRewindButtonPressed()
        {
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.Rewind();
            }
        }

        public void OnPreviousFrameButtonPressed()
        {
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.PreviousFrame();
            }
        }

        public void OnPauseButtonPressed()
        {
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.Pause();
            }
        }

        public void OnNextFrameButtonPressed()
        {
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.NextFrame();
            }
        }

        public void OnPlayButtonPressed()
        {
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.Play();
            }
        }

        public void OnFastForwardButtonPressed()
        {
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.FastForward();
            }
        }

        public void OnSkipToBeginningButtonPressed()
        {
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.Beginning();
            }
        }

        public void OnSkipToEndButtonPressed()
        {
            if (_animManager.IsInControl)
            {
                _currentAnimationVM.End();
            }
        }

        public void OnLoopToggleValueChanged(bool toggleEnabled)
        {
            // Unlike the transport buttons, the loop toggle is not gated on IsInControl.
            _currentAnimationVM.SetLoopEnabled(toggleEnabled);
        }
    }
}
