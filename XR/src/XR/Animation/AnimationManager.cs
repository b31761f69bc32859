using System.Collections;
using System.Collections.Generic;
using Tallafen.Guides;
using UnityEngine;
using XR.External;
using XR.General;


namespace XR.Animation
{
    public class AnimationManager : BaseAnimationManager
    {
        [SerializeField] private AnimationInterfacePanel _animationInterfacePanel = null;
        [SerializeField] private BasePanelBehaviour _panelBehvaiour = null;
    
        private bool _hasInitialised;

        /// Track whether, for the MR version, we have already shown the behaviour panel. This happens
        /// once per new model, when an animation is added for the first time. We ignore all further animations
        /// while this is true, allowing each new model to show the behaviour panel once.
        bool _hasDoneFirstTimePopup; 
        /// <summary>
        /// The interface panel is published on creation, and Initialise relies on it.
        /// </summary>
        protected override void Created()
        {
            InterfacePanel = _animationInterfacePanel;
        }
        
        /// <summary>
        /// Runs once. The panel starts hidden.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised) return;
            InterfacePanel.Initialise(this);
            _panelBehvaiour.SetPanelIsShowing(false);
            _hasInitialised = true;
        }
        
        public override void SetAnimationAvailable(bool available)
        {
             _panelBehvaiour.SetPanelIsAvailable(available);
        }

        public override void ManageNewAnimationExperience(
            int instanceId,
            Transform modelTransform,
            CADFile modelFile,
            List<Experience> animationExperiences)
        {
            
            // Shows the panel automatically only once per new model and only when no guides
            // manager exists. ClearAnimationPanels resets this flag.
            if ( !_hasDoneFirstTimePopup && GuidesManager.Instance == null)
            {
                _panelBehvaiour.ShowPanel();
                _hasDoneFirstTimePopup = true;
            }
            
            base.ManageNewAnimationExperience(
                instanceId,
                modelTransform,
                modelFile,
                animationExperiences);
            
            // Pass the loaded anim manager to a guides animator if one exists
            if (GuidesManager.Instance != null)
            {
                // This indexes with instanceId and assumes the base call above registered a
                // controller under that key.
                StartCoroutine(SetGuidesAnimatedModel(modelTransform, _animationExperienceManagers[instanceId]));
            }
        }

        /// <summary>
        /// Reset things back to how it was at the start so we'll show a popup with the next new model added.
        /// </summary>
        public override void ClearAnimationPanels()
        {
            base.ClearAnimationPanels();
            _hasDoneFirstTimePopup = false;
        }

        public void RemoveTrackedAnimationExperience(AnimationController animationExperience)
        {
            // Looks up the instance key by value and does nothing when the controller is not
            // tracked.
            if (_animationExperienceManagers.TryGetKeyForValue(animationExperience, out var key))
            {
                RemoveTrackedAnimationExperience(key);
            }
        }
        
        private IEnumerator SetGuidesAnimatedModel(Transform modelTransform, AnimationController animExperienceManager)
        {
            // Polls every frame until an AnimatedModel appears on the model or one of its parents.
            // If none ever appears, the coroutine never ends.
            yield return new WaitUntil(() => modelTransform.GetComponentInParent<AnimatedModel>() != null);
            modelTransform.GetComponentInParent<AnimatedModel>().SetAnimationExperienceManager(animExperienceManager);
        }
    }
}
