/*
 * Drives frame-by-frame playback of one animated model and keeps it in step across networked
 * clients. ShowAnimationView selects the first definition and frameset and gathers the model's
 * mesh colliders. After that, each playback command only records a mode, and MonitorPlayback, run
 * on a fixed timer from Awake, moves Frame and poses the model. Every change to Frame, mode, loop
 * flag or ready state is reported through callbacks on the linked IAnimationController, so
 * SetLinkedAnimationExperience must be called before any of them change. A presenter sends its
 * commands through the action listener, and NetworkedPlaybackCommand and
 * NetworkedChangeAnimationCommand replay commands received from others.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using XR;
using XR.CADLoad;

namespace XR.Animation
{
    public class AnimationViewModel : MonoBehaviour
    {
        /// <summary>
        /// Receives every change notification raised by the property setters below; it is set
        /// through SetLinkedAnimationExperience.
        /// </summary>
        private IAnimationController _linkedAnimationExperience = null;

        private AnimationDefinition _animationDef = null;
        private Dictionary<string, MeshTree> _instances = null;

        /// <summary>
        /// Current frame index, from 0 up to _frameCount; it is changed through the Frame property
        /// so listeners are told.
        /// </summary>
        private int _frame = 0;
        /// <summary>
        /// Index of the last frame, not the number of frames: a frameset with 100 frames gives 99,
        /// so frames run from 0 to 99.
        /// </summary>
        private int _frameCount = 0;

        /// <summary>
        /// Unit scale passed to SetupAnimations whenever a definition is set up on the model.
        /// </summary>
        private float _scale = 1;

        private bool _playing = false;
        private bool _loopEnabled = false;
        private AnimationPlaybackMode _currentPlaybackMode = AnimationPlaybackMode.None;

        /// <summary>
        /// Playback rate in frames per second for Play and Rewind; the fast modes run at twice this
        /// rate.
        /// </summary>
        [SerializeField]
        private int _standardPlaybackFPS = 24;
        private float _standardPlaybackFrameTime;
        /// <summary>
        /// Half the standard frame time, and the interval of the MonitorPlayback timer: at 24 FPS,
        /// 1/24 ≈ 0.0417 s becomes ≈ 0.0208 s, which is 48 ticks per second.
        /// </summary>
        private float _fastPlaybackFrameTime;
        /// <summary>
        /// Counts timer ticks skipped by Play and Rewind so they move one frame every second tick;
        /// the fast modes reset it to 0 on each tick.
        /// </summary>
        private int _loopsSinceLastFramePlayed = 0;

        private Transform _modelRoot = null;
        /// <summary>
        /// Mesh colliders under the model root, inactive ones included, gathered once in
        /// ShowAnimationView.
        /// </summary>
        private MeshCollider[] _colliders = null;
        private List<string> _zipFileNames = new List<string>();
        /// <summary>
        /// Last state applied to the colliders, so repeated calls with the same value do nothing.
        /// </summary>
        private bool _collidersEnabled = true;

        private List<AnimationDefinition> _animationDefinitions = new List<AnimationDefinition>();

        //Networking
        private IAnimationActionListener _animationActionListener = null;
        /// <summary>
        /// Identifies this animation in outgoing network messages.
        /// </summary>
        private int _instanceId = -1;
        /// <summary>
        /// The selected definition and frameset both stay -1 until ShowAnimationView picks index 0.
        /// </summary>
        private int _definitionIndex = -1;
        private int _framesetIndex = -1;
        private bool _playbackReady = false;
        /// <summary>
        /// Set from the network client's presenter events; only a presenter sends its commands
        /// through _animationActionListener.
        /// </summary>
        private bool _isPresenter = false;

        /// <summary>
        /// Method name used by InvokeRepeating and CancelInvoke; it must match MonitorPlayback
        /// exactly, or the timer finds nothing to call.
        /// </summary>
        private const string MONITOR_PLAYBACK_METHOD_NAME = "MonitorPlayback";

        #region Properties
        public int CurrentFrame
        {
            get => Frame;
        }

        /// <summary>
        /// Returns the last frame index, so a frameset holds FrameCount + 1 frames.
        /// </summary>
        public int FrameCount
        {
            get => _frameCount;
        }

        public AnimationDefinition AnimationDef
        {
            get => _animationDef;
        }

        public int CurrentFramesetIndex
        {
            get => _framesetIndex;
        }

        public string CurrentFramesetName
        {
            // Throws before ShowAnimationView, which selects the first definition and frameset.
            get => _animationDef.AnimationFrameset[_framesetIndex].Name;
        }

        public int Frame
        {
            get => _frame;
            // Raises AnimationFrameChanged only when the value actually changes, so assigning the
            // current frame again is silent.
            private set
            {
                if (value != _frame)
                {
                    _frame = value;
                    if (_linkedAnimationExperience.AnimationFrameChanged != null)
                    {
                        _linkedAnimationExperience.AnimationFrameChanged.Invoke();
                    }
                }
            }
        }

        public AnimationPlaybackMode CurrentPlaybackMode
        {
            get => _currentPlaybackMode;
            // Like the other setters here, it notifies the linked controller only on a real
            // change.
            private set
            {
                if (value != _currentPlaybackMode)
                {
                    _currentPlaybackMode = value;
                    if (_linkedAnimationExperience.AnimationPlaybackModeChanged != null)
                    {
                        _linkedAnimationExperience.AnimationPlaybackModeChanged.Invoke(_currentPlaybackMode);
                    }
                }
            }
        }

        public bool PlaybackReady
        {
            get => _playbackReady;
            // Goes false while a definition or frameset is being switched; BaseAnimationManager
            // queues network commands for this instance until it is true again.
            private set
            {
                if (value != _playbackReady)
                {
                    _playbackReady = value;
                    if (_linkedAnimationExperience.AnimationPlaybackReadyStateChanged != null)
                    {
                        _linkedAnimationExperience.AnimationPlaybackReadyStateChanged.Invoke(_playbackReady);
                    }
                }
            }
        }

        public bool LoopEnabled
        {
            get => _loopEnabled;
            private set
            {
                if (value != _loopEnabled)
                {
                    _loopEnabled = value;
                    if (_linkedAnimationExperience.AnimationLoopEnabledChanged != null)
                    {
                        _linkedAnimationExperience.AnimationLoopEnabledChanged.Invoke(_loopEnabled);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Stores the loaded inputs, selects definition 0 and frameset 0, sets up that definition
        /// on the model and marks playback ready. animationDefinions must hold at least one entry
        /// and modelRoot must be non-null, because the first is indexed and the colliders are
        /// gathered from the second. Nothing is sent to the network from here.
        /// </summary>
        public void ShowAnimationView(int instanceId,
                                      List<string> zipFileNames,
                                      List<AnimationDefinition> animationDefinions,
                                      Transform modelRoot = null,
                                      float scale = 1)
        {
            _instanceId = instanceId;
            _zipFileNames = zipFileNames;
            _animationDefinitions = animationDefinions;
            _modelRoot = modelRoot;
            _scale = scale;
            _definitionIndex = 0;
            _framesetIndex = 0;
            _animationDef = _animationDefinitions[_definitionIndex];

            AssemblyManager.Instance.Top();

            // Last frame index of frameset 0; see _frameCount.
            _frameCount = _animationDef.AnimationFrameset[0].FrameCount - 1;
            _animationDef.SetupAnimations(_modelRoot, _scale);
            // Passing true includes colliders on inactive objects, so they are switched along with
            // the rest later.
            _colliders = _modelRoot.GetComponentsInChildren<MeshCollider>(true);
            // Set last, so listeners learn that playback is ready only once the definition and the
            // colliders are in place.
            PlaybackReady = true;
        }

        public void SetLinkedAnimationExperience(IAnimationController animTallafen)
        {
            _linkedAnimationExperience = animTallafen;
        }

        /// <summary>
        /// Switches to another definition and resets to its first frameset. PlaybackReady is false
        /// for the duration so queued network commands wait. The new selection is broadcast only by
        /// a presenter, while AnimationFramesetChanged is raised in every case. The collider array
        /// gathered in ShowAnimationView is kept.
        /// </summary>
        public void ChangeSelectedAnimationDefinition(int animDefinitionIndex)
        {
            PlaybackReady = false;
            _definitionIndex = animDefinitionIndex;
            _framesetIndex = 0;
            _animationDef = _animationDefinitions[_definitionIndex];
            AssemblyManager.Instance.Top();
            _frameCount = _animationDef.AnimationFrameset[_framesetIndex].FrameCount - 1;
            _animationDef.SetupAnimations(_modelRoot, _scale);
            PlaybackReady = true;

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.ChangeAnimation(_instanceId, _definitionIndex, _framesetIndex);

            AnnounceFramesetChanged();
        }

        /// <summary>
        /// Switches the frameset within the current definition; asking for the selected index does
        /// nothing, so a repeated network command does not reselect.
        /// </summary>
        public void ChangeSelectedAnimationFrameset(int framesetIndex)
        {
            if (framesetIndex == _framesetIndex)
                return;
            PlaybackReady = false;
            // Beginning disables colliders and, for a presenter, sends a Beginning command; Pause
            // then replaces the mode in the same call, so the next timer tick sees Pause and turns
            // the colliders back on.
            Beginning();
            Pause();
            _framesetIndex = framesetIndex;
            // The definition poses the model for the new frameset, and Frame is then read back
            // from the definition rather than reset to 0.
            _animationDef.SelectFramset(_modelRoot, _framesetIndex);

            _frameCount = _animationDef.AnimationFrameset[_framesetIndex].FrameCount - 1;
            Frame = _animationDef.GetFramesetFrameNumber();
            PlaybackReady = true;

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.ChangeAnimation(_instanceId, _definitionIndex, _framesetIndex);

            AnnounceFramesetChanged();
        }


        /// <summary>
        /// Each playback command only sets the mode, and MonitorPlayback does the stepping. This
        /// one is ignored when already fast-rewinding, or at frame 0 with looping off, since there
        /// is nothing to rewind into.
        /// </summary>
        public void FastRewind()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.FastRewind || (Frame == 0 && !LoopEnabled))
                return;

            // Colliders stay off while frames move; MonitorPlayback turns them back on once
            // playback stops or pauses.
            SetCollidersEnabledState(false);
            CurrentPlaybackMode = AnimationPlaybackMode.FastRewind;

            // Only the presenter broadcasts, sending the mode, current frame and loop flag so
            // other clients start from the same frame.
            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.FastRewind, Frame, LoopEnabled);
        }

        /// <summary>
        /// Same guards as FastRewind, but MonitorPlayback steps back only every second tick, at the
        /// standard rate.
        /// </summary>
        public void Rewind()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Rewind || (Frame == 0 && !LoopEnabled))
                return;

            SetCollidersEnabledState(false);
            CurrentPlaybackMode = AnimationPlaybackMode.Rewind;

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Rewind, Frame, LoopEnabled);
        }

        /// <summary>
        /// Steps back one frame on the next tick and then drops to mode None; there is no frame-0
        /// guard because MonitorPlayback clamps or wraps.
        /// </summary>
        public void PreviousFrame()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Previous)
                return;

            SetCollidersEnabledState(false);
            CurrentPlaybackMode = AnimationPlaybackMode.Previous;

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Previous, Frame, LoopEnabled);
        }

        /// <summary>
        /// Does not turn colliders off; MonitorPlayback turns them on while paused, and the frame
        /// stays where it is.
        /// </summary>
        public void Pause()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Pause)
                return;

            CurrentPlaybackMode = AnimationPlaybackMode.Pause;

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Pause, Frame, LoopEnabled);
        }

        /// <summary>
        /// Steps forward one frame on the next tick and then drops to mode None.
        /// </summary>
        public void NextFrame()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Next)
                return;

            SetCollidersEnabledState(false);
            CurrentPlaybackMode = AnimationPlaybackMode.Next;

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Next, Frame, LoopEnabled);
        }

        /// <summary>
        /// Refused when already playing, or on the last frame with looping off; with 100 frames
        /// that is Frame 99.
        /// </summary>
        public void Play()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Play || (Frame == _frameCount && !LoopEnabled))
                return;

            SetCollidersEnabledState(false);
            CurrentPlaybackMode = AnimationPlaybackMode.Play;

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Play, Frame, LoopEnabled);
        }

        /// <summary>
        /// Like Play, but it advances one frame on every tick, which is twice the standard rate.
        /// </summary>
        public void FastForward()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.FastForward || (Frame == _frameCount && !LoopEnabled))
                return;

            SetCollidersEnabledState(false);
            CurrentPlaybackMode = AnimationPlaybackMode.FastForward;

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.FastForward, Frame, LoopEnabled);
        }

        /// <summary>
        /// Jumps to frame 0 on the next tick and stops there with the colliders on.
        /// </summary>
        public void Beginning()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Beginning)
                return;

            CurrentPlaybackMode = AnimationPlaybackMode.Beginning;
            SetCollidersEnabledState(false);

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Beginning, Frame, LoopEnabled);
        }

        /// <summary>
        /// Jumps to the last frame on the next tick and stops there with the colliders on.
        /// </summary>
        public void End()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.End)
                return;

            CurrentPlaybackMode = AnimationPlaybackMode.End;
            SetCollidersEnabledState(false);

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.End, Frame, LoopEnabled);
        }

        /// <summary>
        /// A presenter broadcasts the current mode and frame with the new flag, even when the flag
        /// did not change.
        /// </summary>
        public void SetLoopEnabled(bool loopEnabled)
        {
            LoopEnabled = loopEnabled;

            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.PlayAnimation(_instanceId, (int)CurrentPlaybackMode, Frame, LoopEnabled);
        }

        /// <summary>
        /// Replays a command received from the network. Frame and the loop flag are applied first,
        /// so the guards in the command methods judge the sender's state rather than this client's;
        /// for example, Play refuses at the last frame without looping.
        /// </summary>
        public void NetworkedPlaybackCommand(int commandType, int frame, bool loop)
        {
            // Setting Frame alone does not pose the model; that happens on the next
            // MonitorPlayback step or in the Pause case below.
            Frame = frame;
            if (LoopEnabled != loop)
                SetLoopEnabled(loop);

            // commandType is the integer sent by PlayAnimation; a value matching no case, such as
            // None, changes only the frame and the loop flag.
            switch ((AnimationPlaybackMode)commandType)
            {
                case AnimationPlaybackMode.FastRewind:
                    FastRewind();
                    break;
                case AnimationPlaybackMode.Rewind:
                    Rewind();
                    break;
                case AnimationPlaybackMode.Previous:
                    PreviousFrame();
                    break;
                case AnimationPlaybackMode.Pause:
                    Pause();
                    // Pause leaves the model as it was, so the received frame is posed here.
                    // Turning colliders off first lets the following true call pass the
                    // unchanged-state check, so every collider not marked HiddenItem is enabled
                    // again.
                    SetCollidersEnabledState(false);
                    _animationDef.PlayFrameset(_modelRoot, Frame);
                    SetCollidersEnabledState(true);
                    break;
                case AnimationPlaybackMode.Next:
                    NextFrame();
                    break;
                case AnimationPlaybackMode.Play:
                    Play();
                    break;
                case AnimationPlaybackMode.FastForward:
                    FastForward();
                    break;
                case AnimationPlaybackMode.Beginning:
                    Beginning();
                    break;
                case AnimationPlaybackMode.End:
                    End();
                    break;
            }
        }

        /// <summary>
        /// A different definition takes priority: ChangeSelectedAnimationDefinition resets to
        /// frameset 0 and animationFrameset is not used. With the same definition only the frameset
        /// changes, and an unchanged one is ignored.
        /// </summary>
        public void NetworkedChangeAnimationCommand(int animationDefinition, int animationFrameset)
        {
            if (animationDefinition != _definitionIndex)
            {
                ChangeSelectedAnimationDefinition(animationDefinition);
            }
            else
            {
                ChangeSelectedAnimationFrameset(animationFrameset);
            }
        }

        /// <summary>
        /// Only tells the network; the object itself is destroyed by its controller's
        /// DestroyExperience.
        /// </summary>
        public void RemoveAnimation()
        {
            if (_animationActionListener != null && _isPresenter)
                _animationActionListener.RemoveAnimation(_instanceId);
        }

        private void UpdateView()
        {
            string frameDisplay = string.Empty;
            int minutes = Mathf.FloorToInt(_frameCount * 0.0333333f / 60);
            int seconds = Mathf.FloorToInt((_frameCount * 0.0333333f) - (minutes * 60));
            frameDisplay = $"{minutes:00}:{seconds:00}";
        }

        /// <summary>
        /// Switches every gathered collider, but when enabling it skips those on objects with a
        /// HiddenItem component, which stay off. Before ShowAnimationView the array is null and
        /// only the cached flag changes.
        /// </summary>
        private void SetCollidersEnabledState(bool collidersEnabled)
        {
            if (collidersEnabled == _collidersEnabled)
                return;

            if (_colliders != null && _colliders.Length > 0)
            {
                foreach (MeshCollider c in _colliders)
                {
                    if (collidersEnabled && c.GetComponent<HiddenItem>())
                        continue;
                    c.enabled = collidersEnabled;
                }
            }
            _collidersEnabled = collidersEnabled;
        }

        /// <summary>
        /// Subscribed in Awake, and also called once there with the current presenter state.
        /// </summary>
        private void PresenterStateChanged(bool isPresenter)
        {
            _isPresenter = isPresenter;
        }

        private void AnnounceFramesetChanged()
        {
            if (_linkedAnimationExperience.AnimationFramesetChanged != null)
            {
                _linkedAnimationExperience.AnimationFramesetChanged.Invoke(_framesetIndex);
            }
        }

        /// <summary>
        /// Runs before ShowAnimationView, so the timer starts with no definition and
        /// MonitorPlayback returns early until one is set.
        /// </summary>
        private void Awake()
        {
            _animationActionListener = ApplicationManager.Instance.AnimationActionListener;
            if (BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange += PresenterStateChanged;
                PresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
            }

            // Derived once here; changing _standardPlaybackFPS later does not affect the running
            // timer.
            _standardPlaybackFrameTime = 1.0f / _standardPlaybackFPS;
            _fastPlaybackFrameTime = _standardPlaybackFrameTime / 2;

            // The first tick is immediate, then ticks repeat every fast frame time for the life of
            // the object; the slower modes halve this rate themselves.
            InvokeRepeating(MONITOR_PLAYBACK_METHOD_NAME, 0f, _fastPlaybackFrameTime);
        }

        /// <summary>
        /// Stops the timer and unsubscribes so the network client no longer calls into a destroyed
        /// object.
        /// </summary>
        private void OnDestroy()
        {
            CancelInvoke(MONITOR_PLAYBACK_METHOD_NAME);
            if (BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= PresenterStateChanged;
            }
        }

        /// <summary>
        /// Timer body: advances or jumps Frame according to the mode and poses the model with
        /// PlayFrameset. Modes that finish set mode None and turn colliders back on; these are
        /// Previous, Next, Beginning, End, and any run that reaches an end without looping. Play
        /// and Rewind act only on every second call.
        /// </summary>
        private void MonitorPlayback()
        {
            if (_animationDef == null)
            {
                return;
            }

            switch (CurrentPlaybackMode)
            {
                case AnimationPlaybackMode.FastRewind:
                    {
                        // Frame passes through -1, raising AnimationFrameChanged, before it is
                        // wrapped or clamped.
                        Frame--;
                        if (Frame < 0)
                        {
                            if (LoopEnabled)
                            {
                                // With looping, it wraps to the last frame: one step back from 0
                                // lands on _frameCount, which is 99 for 100 frames.
                                Frame = _frameCount;
                                _animationDef.PlayFrameset(_modelRoot, Frame);
                            }
                            else
                            {
                                // Without looping, playback stops at frame 0 without posing it
                                // again.
                                Frame = 0;
                                SetCollidersEnabledState(true);
                                CurrentPlaybackMode = AnimationPlaybackMode.None;
                            }
                        }
                        else
                        {
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }
                        _loopsSinceLastFramePlayed = 0;
                    }
                    break;
                case AnimationPlaybackMode.Rewind:
                    {
                        // The first tick after a played frame only counts up; the second tick
                        // moves a frame, which gives the standard rate.
                        if (_loopsSinceLastFramePlayed > 0)
                        {
                            Frame--;
                            if (Frame < 0)
                            {
                                if (LoopEnabled)
                                {
                                    Frame = _frameCount;
                                    _animationDef.PlayFrameset(_modelRoot, Frame);
                                }
                                else
                                {
                                    Frame = 0;
                                    SetCollidersEnabledState(true);
                                    CurrentPlaybackMode = AnimationPlaybackMode.None;
                                }
                            }
                            else
                            {
                                _animationDef.PlayFrameset(_modelRoot, Frame);
                            }
                            _loopsSinceLastFramePlayed = 0;
                        }
                        else
                        {
                            _loopsSinceLastFramePlayed++;
                        }
                    }
                    break;
                case AnimationPlaybackMode.Previous:
                    {
                        Frame--;
                        if (Frame < 0)
                        {
                            if (LoopEnabled)
                            {
                                Frame = _frameCount;
                                _animationDef.PlayFrameset(_modelRoot, Frame);
                            }
                            else
                            {
                                // At frame 0 without looping it stays at 0, and the mode still
                                // ends below.
                                Frame = 0;
                            }
                        }
                        else
                        {
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }
                        SetCollidersEnabledState(true);
                        CurrentPlaybackMode = AnimationPlaybackMode.None;
                    }
                    break;
                case AnimationPlaybackMode.Pause:
                    {
                        // Repeated on every tick while paused, but the cached flag makes the later
                        // calls do nothing.
                        SetCollidersEnabledState(true);
                    }
                    break;
                case AnimationPlaybackMode.Next:
                    {
                        Frame++;
                        if (Frame > _frameCount)
                        {
                            if (LoopEnabled)
                            {
                                Frame = 0;
                                _animationDef.PlayFrameset(_modelRoot, Frame);
                            }
                            else
                            {
                                // Past the end without looping, it steps back to the last frame,
                                // which is already posed.
                                Frame--;
                            }
                        }
                        else
                        {
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }
                        SetCollidersEnabledState(true);
                        CurrentPlaybackMode = AnimationPlaybackMode.None;
                    }
                    break;
                case AnimationPlaybackMode.Play:
                    {
                        // Ticks alternate: with the counter at 0 it counts up and waits, and at 1
                        // it moves a frame and resets, so at 48 ticks a second Play advances 24
                        // frames a second.
                        if (_loopsSinceLastFramePlayed > 0)
                        {
                            Frame++;
                            // Example with 100 frames: Frame 99 becomes 100, which is past
                            // _frameCount 99. Looping wraps to 0 and poses it; otherwise Frame
                            // returns to 99 and playback stops.
                            if (Frame > _frameCount)
                            {
                                if (LoopEnabled)
                                {
                                    Frame = 0;
                                    _animationDef.PlayFrameset(_modelRoot, Frame);
                                }
                                else
                                {
                                    Frame--;
                                    SetCollidersEnabledState(true);
                                    CurrentPlaybackMode = AnimationPlaybackMode.None;
                                }
                            }
                            else
                            {
                                _animationDef.PlayFrameset(_modelRoot, Frame);
                            }
                            _loopsSinceLastFramePlayed = 0;
                        }
                        else
                        {
                            _loopsSinceLastFramePlayed++;
                        }
                    }
                    break;
                case AnimationPlaybackMode.FastForward:
                    {
                        // Moves a frame on every tick, at twice Play's rate.
                        Frame++;
                        if (Frame > _frameCount)
                        {
                            if (LoopEnabled)
                            {
                                Frame = 0;
                                _animationDef.PlayFrameset(_modelRoot, Frame);
                            }
                            else
                            {
                                Frame--;
                                SetCollidersEnabledState(true);
                                CurrentPlaybackMode = AnimationPlaybackMode.None;
                            }
                        }
                        else
                        {
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }
                        _loopsSinceLastFramePlayed = 0;
                    }
                    break;
                case AnimationPlaybackMode.Beginning:
                    {
                        // Poses frame 0 even when Frame was already 0, since the setter alone does
                        // not pose the model.
                        Frame = 0;
                        _animationDef.PlayFrameset(_modelRoot, Frame);
                        SetCollidersEnabledState(true);
                        CurrentPlaybackMode = AnimationPlaybackMode.None;
                    }
                    break;
                case AnimationPlaybackMode.End:
                    {
                        // Poses the last frame even when Frame was already there, for the same
                        // reason as Beginning.
                        Frame = _frameCount;
                        _animationDef.PlayFrameset(_modelRoot, Frame);
                        SetCollidersEnabledState(true);
                        CurrentPlaybackMode = AnimationPlaybackMode.None;
                    }
                    break;
            }
        }
    }
}
