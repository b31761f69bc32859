namespace XR.Animation
{
    /// <summary>
    /// The animation UI | ViewModel part of the MVVM patter
    /// </summary>
    public interface IAnimationUI
    {
        /// <summary>
        /// Initialises the animation UI, and connects it up to the relevant objects, and the detached Animation Manager object
        /// </summary>
        /// <param name="animManager"></param>
        void Initialise(AnimationManager animManager);

        /// <summary>
        /// Called when an animation is selected and should be progressed to being ready to animate
        /// </summary>
        /// <param name="animation"></param>
        void AnimationRowSelected(IAnimationController animation);

        /// <summary>
        /// Adds an animation experience manaer to the interface as a row
        /// </summary>
        /// <param name="animTallafen"></param>
        /// <returns></returns>
        bool AddAnimationExperienceManager(IAnimationController animTallafen);

        /// <summary>
        /// Gets the preview row shown for an animation experience
        /// </summary>
        /// <param name="animTallafen"></param>
        /// <returns></returns>
        AnimationPreviewRow GetPreviewRowForAnimTallafen(IAnimationController animTallafen);

        /// <summary>
        /// Removes an animation experience form the interface
        /// </summary>
        /// <param name="animTallafen"></param>
        /// <returns></returns>
        bool RemoveAnimationExperienceManager(IAnimationController animTallafen);

        /// <summary>
        /// Sets all animations to the start
        /// </summary>
        void SetAllToBeginning();

        /// <summary>
        /// Pauses animation of all animations
        /// </summary>
        void PauseAll();
    }
}
