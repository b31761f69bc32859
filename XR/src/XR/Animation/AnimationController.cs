/*
 * Routes an animation load's progress and error reports to the blocking progress and error panels
 * of the linked preview row. LoadAnimationExperiences caches both panels and then passes the load
 * to the base class. The three overrides forward messages, progress values and errors to those
 * cached panels, so they depend on that call having run first.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.External;


namespace XR.Animation
{
    public class AnimationController : BaseAnimationController
    {
        private General.ProgressPanelViewModel _progressPanelVM;
        private General.ErrorPanelViewModel _errorPanelVM;

        public override void LoadAnimationExperiences(
            int instanceId,
            Transform modelTransform,
            CADFile modelFile,
            List<Experience> experiences)
        {
            // The panels are cached before the base call so that the overrides below have targets
            // if they are called during the load.
            _progressPanelVM = _linkedPreviewRow.ProgressPanelVM;
            _errorPanelVM = _linkedPreviewRow.ErrorPanelVM;
            base.LoadAnimationExperiences(instanceId,
                modelTransform,
                modelFile,
                experiences);
        }

        protected override void ShowProgressMessage(string message)
        {
            _progressPanelVM.ShowProgress(message);
        }

        protected override void SetProgressValue(float value)
        {
            _progressPanelVM.SetProgress(value);
        }

        protected override void ShowErrorMessage(
            string title,
            string message)
        {
            _errorPanelVM.ShowError(title,message);
        }
    }
}
