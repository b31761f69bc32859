/*
 * Tracks one animation controller per model instance, keyed by instance id, and routes network
 * animation commands to them. ManageNewAnimationExperience creates a controller from a prefab,
 * initialises it and starts its load. Removal destroys the controller, and each change reports to
 * ApplicationManager whether any animation remains. A network command runs at once when its
 * controller exists and is PlaybackReady; otherwise only the latest command per instance is kept,
 * and ProcessRequests retries it later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.External;

namespace XR.Animation
{
    public class BaseAnimationManager : MonoBehaviour, IAnimationManager, IAnimationActionHandler
    {
        /// <summary>
        /// Set by the first instance to wake; later ones leave it unchanged and are never
        /// registered.
        /// </summary>
        public static IAnimationManager Instance { get; private set; }

        [SerializeField]
        private AnimationController _animationExperienceManagerPrefab = null;
        /// <summary>
        /// Controllers by instance id; each id may be added only once, since Dictionary.Add throws
        /// on a duplicate key.
        /// </summary>
        protected Dictionary<int, AnimationController> _animationExperienceManagers = new Dictionary<int, AnimationController>();

        [SerializeField]
        private bool _isActive = true;

        public IAnimationUI InterfacePanel { get; protected set; }

        /// <summary>
        /// One pending slot per instance id: a newer command for the same id replaces the older
        /// one, so only the latest is replayed.
        /// </summary>
        private readonly Dictionary<int, System.Action> _delayedAnimationRequests = new Dictionary<int, System.Action>();
        private readonly Dictionary<int, System.Action> _delayedPlaybackRequests = new Dictionary<int, System.Action>();

        private bool _isProcessingRequests = false;

        public IAnimationActionHandler AnimationHandler => this;
        public bool IsInControl => _isActive;
        public System.Action<bool> InControlStatusChanged { get; set; }

        /// <summary>
        /// Raises InControlStatusChanged on every call, even when the state is unchanged.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            _isActive = isActive;
            if (InControlStatusChanged != null)
            {
                InControlStatusChanged.Invoke(_isActive);
            }
        }

        /// <summary>
        /// The queued closure captures the arguments but looks up the controller only when it runs,
        /// so a command can be queued before its controller exists.
        /// </summary>
        public void NetworkedCommand(int instanceId, int animationCommandType, int frameNumber, bool loop)
        {
            if (_animationExperienceManagers.ContainsKey(instanceId) && _animationExperienceManagers[instanceId].AnimationVM.PlaybackReady)
            {
                _animationExperienceManagers[instanceId].AnimationVM.NetworkedPlaybackCommand(animationCommandType, frameNumber, loop);
            }
            else
            {
                if (_delayedPlaybackRequests.ContainsKey(instanceId))
                {
                    _delayedPlaybackRequests[instanceId] = () => { _animationExperienceManagers[instanceId].AnimationVM.NetworkedPlaybackCommand(animationCommandType, frameNumber, loop); };
                }
                else
                {
                    _delayedPlaybackRequests.Add(instanceId, () => { _animationExperienceManagers[instanceId].AnimationVM.NetworkedPlaybackCommand(animationCommandType, frameNumber, loop); });
                }

                if (!_isProcessingRequests)
                {
                    StartCoroutine(ProcessRequests());
                }
            }
        }

        /// <summary>
        /// Queues in the same way as NetworkedCommand, but for definition and frameset changes.
        /// </summary>
        public void ChangeAnimation(int instanceId, int animationDefinitionId, int animationId)
        {
            if (_animationExperienceManagers.ContainsKey(instanceId) && _animationExperienceManagers[instanceId].AnimationVM.PlaybackReady)
            {
                _animationExperienceManagers[instanceId].AnimationVM.NetworkedChangeAnimationCommand(animationDefinitionId, animationId);
            }
            else
            {
                if (_delayedAnimationRequests.ContainsKey(instanceId))
                {
                    _delayedAnimationRequests[instanceId] = () => { _animationExperienceManagers[instanceId].AnimationVM.NetworkedChangeAnimationCommand(animationDefinitionId, animationId); };
                }
                else
                {
                    _delayedAnimationRequests.Add(instanceId, () => { _animationExperienceManagers[instanceId].AnimationVM.NetworkedChangeAnimationCommand(animationDefinitionId, animationId); });
                }

                if (!_isProcessingRequests)
                {
                    StartCoroutine(ProcessRequests());
                }
            }
        }

        public virtual void SetAnimationAvailable(bool animationAvailable)
        {
        }

        /// <summary>
        /// Initialise runs before the load starts, so the view model already has a linked
        /// controller when ShowAnimationView begins raising notifications.
        /// </summary>
        public virtual void ManageNewAnimationExperience(int instanceId, Transform modelTransform, CADFile modelFile, List<Experience> animationExperiences)
        {
            AnimationController animationExperience = Instantiate(_animationExperienceManagerPrefab, transform).GetComponent<AnimationController>();
            animationExperience.Initialise(this);
            _animationExperienceManagers.Add(instanceId, animationExperience);
            animationExperience.LoadAnimationExperiences(instanceId, modelTransform, modelFile, animationExperiences);
            UpdateAnimationUIAvailablity();
        }

        /// <summary>
        /// An unknown id is ignored, but availability is still reported again.
        /// </summary>
        public void RemoveTrackedAnimationExperience(int instanceId)
        {
            if (_animationExperienceManagers.ContainsKey(instanceId))
            {
                _animationExperienceManagers[instanceId].DestroyExperience();
                _animationExperienceManagers.Remove(instanceId);
            }
            UpdateAnimationUIAvailablity();
        }

        /// <summary>
        /// DestroyExperience does not touch the dictionary; its entries are cleared only after the
        /// loop.
        /// </summary>
        public virtual void ClearAnimationPanels()
        {
            foreach (int key in _animationExperienceManagers.Keys)
            {
                _animationExperienceManagers[key].DestroyExperience();
            }
            _animationExperienceManagers.Clear();
            UpdateAnimationUIAvailablity();
        }

        public void SetAnimationInterfacePanel(IAnimationUI interfacePanel)
        {
            InterfacePanel = interfacePanel;
        }

        /// <summary>
        /// Animation is available exactly when at least one controller is tracked.
        /// </summary>
        private void UpdateAnimationUIAvailablity()
        {
            bool active = _animationExperienceManagers.Count > 0;
            ApplicationManager.Instance.SetAnimationAvailable(active);
        }

        /// <summary>
        /// Once ApplicationManager reports everything loaded, this retries queued commands every
        /// half second of real time until both queues are empty. Each pass runs definition changes
        /// for ready instances first, then playback commands. A playback command waits while its
        /// instance still has a definition change queued. Processed entries are removed only after
        /// both loops, so a playback command runs at the earliest one pass after that change.
        /// </summary>
        private IEnumerator ProcessRequests()
        {
            if (_isProcessingRequests)
            {
                //Only have a single run of this at a time
                yield break;
            }

            List<int> processedAnimationRequests = new List<int>();
            Dictionary<int, int> failAnimationCounts = new Dictionary<int, int>();
            List<int> processedPlaybackRequests = new List<int>();
            Dictionary<int, int> failPlaybackCounts = new Dictionary<int, int>();

            //Wait for the important bits to load before starting to process animations
            while (!ApplicationManager.Instance.IsEverythingLoaded)
            {
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
            }

            while (_delayedAnimationRequests.Count > 0 || _delayedPlaybackRequests.Count > 0)
            {
                //Might as well just wait here for a bit since this isn't all that urgent and will constantly get called while things are loading
                yield return new WaitForSecondsRealtime(0.5f);
                processedAnimationRequests.Clear();
                processedPlaybackRequests.Clear();

                //Handle animation definition commands
                foreach (KeyValuePair<int, System.Action> delayedAnimation in _delayedAnimationRequests)
                {
                    int instanceId = delayedAnimation.Key;
                    if (_animationExperienceManagers.ContainsKey(instanceId) && _animationExperienceManagers[instanceId].AnimationVM.PlaybackReady)
                    {
                        delayedAnimation.Value.Invoke();

                        processedAnimationRequests.Add(instanceId);
                    }
                    else
                    {
                        if (failAnimationCounts.ContainsKey(instanceId))
                        {
                            failAnimationCounts[instanceId]++;
                        }
                        else
                        {
                            failAnimationCounts.Add(instanceId, 1);
                        }
                    }
                }

                //Handle playback commands
                foreach (KeyValuePair<int, System.Action> delayedPlayback in _delayedPlaybackRequests)
                {
                    int instanceId = delayedPlayback.Key;
                    if (_animationExperienceManagers.ContainsKey(instanceId) && !_delayedAnimationRequests.ContainsKey(instanceId) && _animationExperienceManagers[instanceId].AnimationVM.PlaybackReady)
                    {
                        delayedPlayback.Value.Invoke();

                        processedPlaybackRequests.Add(instanceId);
                    }
                    else
                    {
                        if (failPlaybackCounts.ContainsKey(instanceId))
                        {
                            failPlaybackCounts[instanceId]++;
                        }
                        else
                        {
                            failPlaybackCounts.Add(instanceId, 1);
                        }
                    }
                }

                //Clean up fails
                foreach (int k in failAnimationCounts.Keys)
                {
                    // A request that still fails after 241 passes, about two minutes at 0.5 s
                    // each, is dropped along with its count.
                    if (failAnimationCounts[k] > 240)
                    {
                        processedAnimationRequests.Add(k);
                    }
                }

                //Remove all handled requests
                foreach (int instanceId in processedAnimationRequests)
                {
                    _delayedAnimationRequests.Remove(instanceId);
                    if (failAnimationCounts.ContainsKey(instanceId))
                    {
                        failAnimationCounts.Remove(instanceId);
                    }
                }

                //Clean up fails
                foreach (int k in failPlaybackCounts.Keys)
                {
                    if (failPlaybackCounts[k] > 240)
                    {
                        processedPlaybackRequests.Add(k);
                    }
                }

                //Remove all handled requests
                foreach (int instanceId in processedPlaybackRequests)
                {
                    _delayedPlaybackRequests.Remove(instanceId);
                    if (failPlaybackCounts.ContainsKey(instanceId))
                    {
                        failPlaybackCounts.Remove(instanceId);
                    }
                }
            }

            _isProcessingRequests = false;
        }

        /// <summary>
        /// Only the first manager registers and gets Created.
        /// </summary>
        private void Initialise()
        {
            if (Instance == null)
            {
                Instance = this;
                Created();
            }
        }

        /// <summary>
        /// Hook for subclasses, called once when this object becomes Instance.
        /// </summary>
        protected virtual void Created()
        {
            //Nothing here right now
        }

        protected virtual void Destroyed()
        {
            //Nothing here right now
        }

        private void Awake()
        {
            Initialise();
        }

        /// <summary>
        /// Clears Instance only when this object is the one registered, and then calls Destroyed.
        /// </summary>
        protected virtual void OnDestroy()
        {
            if ((AnimationManager)Instance == this)
            {
                Instance = null;
                Destroyed();
            }
        }
    }
}
