using System;
using XR.External;

namespace XR.Animation
{
    /// <summary>
    /// Manages a single Animation Experience file
    /// </summary>
    public interface IAnimationController
    {
        /// <summary>
        /// The name of the experience
        /// </summary>
        string name { get; }

        /// <summary>
        /// Animation View Model
        /// </summary>
        AnimationViewModel AnimationVM { get; }

        /// <summary>
        /// Will be called when the animation frame has changed
        /// </summary>
        Action AnimationFrameChanged { get; set; }

        /// <summary>
        /// Will be called when the animation frameset has changed
        /// </summary>
        Action<int> AnimationFramesetChanged { get; set; }

        /// <summary>
        /// Will be called when the animation loop state has changed
        /// </summary>
        Action<bool> AnimationLoopEnabledChanged { get; set; }

        /// <summary>
        /// Will be called when the ready to play state has changed
        /// </summary>
        Action<bool> AnimationPlaybackReadyStateChanged { get; set; }

        /// <summary>
        /// Will be called when the animation playback mode has changed
        /// </summary>
        Action<AnimationPlaybackMode> AnimationPlaybackModeChanged { get; set; }

        /// <summary>
        /// The name of the model used in the animation experience file, this is not the file name, however is the name of the model that the experience animates
        /// </summary>
        string ModelDisplayName { get; }
    }
}
