/*
 * Loads the animation data for one CAD model and hands it to its AnimationViewModel, while
 * relaying the view model's change notifications to any subscribers. Initialise links the view
 * model back to this controller and registers it with the manager's UI panel. It must come before
 * LoadAnimationExperiences, which starts a background load and follows it in a coroutine. Progress
 * and error display are left to subclasses through the three abstract methods.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.External;

namespace XR.Animation
{
    public abstract class BaseAnimationController : MonoBehaviour, IAnimationController
    {
        [SerializeField]
        private AnimationViewModel _animationViewModel = null;
        private IAnimationManager _animationManager = null;
        private IAnimationUI _animationUI = null;
        protected AnimationPreviewRow _linkedPreviewRow = null;

        private LoadAnimationFile _animationLoader = null;

        private Transform _modelRoot = null;
        private CADFile _cadFile = null;
        private int _instanceId = -1;

        #region Properties
        public Transform ModelRoot
        {
            get => _modelRoot;
        }

        /// <summary>
        /// Explicit interface member that reports the Unity object's name.
        /// </summary>
        string IAnimationController.name => base.name;

        public string ModelDisplayName
        {
            // Reads the CAD file stored by LoadAnimationExperiences, so that call must come first.
            get => _cadFile.Name;
        }

        public AnimationViewModel AnimationVM => _animationViewModel;

        /// <summary>
        /// Invoked by the linked AnimationViewModel when the matching value changes; if left null,
        /// the view model skips the call.
        /// </summary>
        public System.Action AnimationFrameChanged { get; set; }
        public System.Action<AnimationPlaybackMode> AnimationPlaybackModeChanged { get; set; }
        public System.Action<int> AnimationFramesetChanged { get; set; }
        public System.Action<bool> AnimationPlaybackReadyStateChanged { get; set; }
        public System.Action<bool> AnimationLoopEnabledChanged { get; set; }
        #endregion

        public void Initialise(IAnimationManager animationManager)
        {
            _animationViewModel.SetLinkedAnimationExperience(this);
            _animationManager = animationManager;
            _animationUI = _animationManager.InterfacePanel;
            _animationUI.AddAnimationExperienceManager(this);
            _linkedPreviewRow = _animationUI.GetPreviewRowForAnimTallafen(this);
        }

        public void DestroyExperience()
        {
            _animationViewModel.RemoveAnimation();
            _animationUI.RemoveAnimationExperienceManager(this);
            Destroy(gameObject);
        }

        public virtual void LoadAnimationExperiences(int instanceId,
                                                     Transform modelTransform,
                                                     CADFile modelFile,
                                                     List<Experience> experiences)
        {
            _cadFile = modelFile;
            _instanceId = instanceId;
            _modelRoot = modelTransform;
            _animationLoader = new LoadAnimationFile();
            var loader = new ExperienceFileLoaded(_animationLoader, modelFile.Id, experiences, modelFile.ModifiedDate, false);
            loader.LoadInBackground();
            StartCoroutine(MonitorLoad(loader));
        }

        private IEnumerator MonitorLoad(ExperienceFileLoaded loader)
        {
            ShowProgressMessage("Processing Animation...");

            // Polls once per rendered frame and updates progress after each wait.
            while (!loader.IsComplete)
            {
                yield return null;
                SetProgressValue(loader.Progress);
            }

            // The finally block puts progress at 1 whether the load was cancelled, failed or
            // reached the view model, and also if ShowAnimationView throws.
            try
            {
                // A cancelled load shows nothing beyond the completed progress.
                if (!loader.WasCancelled)
                {
                    if (loader.IsError)
                    {
                        ShowErrorMessage("Animation Load Error", loader.Error);
                        yield break;
                    }
                    // The definitions come from the loader object created in
                    // LoadAnimationExperiences and the zip names from the background task; the CAD
                    // file's unit scale sizes the animation.
                    _animationViewModel.ShowAnimationView(_instanceId,
                                                          loader.ZipFileNames,
                                                          _animationLoader.AnimationDefinitions,
                                                          _modelRoot,
                                                          _cadFile.UnitScale);
                    yield break;
                }
            }
            finally
            {
                SetProgressValue(1);
            }
        }

        protected abstract void ShowProgressMessage(string message);
        protected abstract void SetProgressValue(float value);
        protected abstract void ShowErrorMessage(string title, string message);
    }
}
