using System;
using System.Collections.Generic;
using UnityEngine;
using XR.External;

namespace XR.Animation
{
    /// <summary>
    /// The animation manager controls all of the state that dictates the visibility and handling of the animation module
    /// </summary>
    public interface IAnimationManager
    { 
        /// <summary>
        /// The animation UI | ViewModel part of the MVVM patter
        /// </summary>
        IAnimationUI InterfacePanel { get; }

        /// <summary>
        /// The handler of the animation actions, this is the main handler for the animation actions that network across the connected clients
        /// </summary>
        IAnimationActionHandler AnimationHandler { get; }

        /// <summary>
        /// The state of if the animation manager in in control of the scene or the manipulation manager. This is used to determine if the manipulation manager is in control of the scene or the animation manager.
        /// </summary>
        bool IsInControl { get; }

        /// <summary>
        /// The state of if the animation manager in in control of the scene or the manipulation manager. This is used to determine if the manipulation manager is in control of the scene or the animation manager.
        /// </summary>
        Action<bool> InControlStatusChanged { get; set; }

        /// <summary>
        /// Sets the active state of the animation manager, this is the main state that controls the visibility and interactivity of the animation module
        /// </summary>
        /// <param name="isActive">Is the manager active or not</param>
        void SetActiveState(bool isActive);

        /// <summary>
        /// Request to manage a new animation experience, this is more related to the animation file that is loaded and how to handle it in the animation manager
        /// </summary>
        /// <param name="instanceId">Caldedor instance id provided from the Layout Manager</param>
        /// <param name="modelTransform">The model transform that is associated with the animation experience</param>
        /// <param name="modelFile">The mode file itself that is associated with the animation experience</param>
        /// <param name="animationExperiences">The experiences associated with the model file</param>
        void ManageNewAnimationExperience(int instanceId, Transform modelTransform, CADFile modelFile, List<Experience> animationExperiences);

        /// <summary>
        /// Remove the experience based on the instance it. Should be called when the model is removed from the scene
        /// </summary>
        /// <param name="instanceId">Caldedor instance id provided from the Layout Manager</param>
        void RemoveTrackedAnimationExperience(int instanceId);

        /// <summary>
        /// Set if there is an animation experience available for a model. This indicates in the UI if there is an animation experience available and interactible
        /// </summary>
        /// <param name="animationAvailable"></param>
        void SetAnimationAvailable(bool animationAvailable);

        /// <summary>
        /// Set the animation UI, this is the UI that will be used to display the animation experience and its controls
        /// </summary>
        /// <param name="interfacePanel">The animation UI | ViewModel part of the MVVM patter</param>
        void SetAnimationInterfacePanel(IAnimationUI interfacePanel);

        /// <summary>
        /// Clears all the a ctive animation panels in the view
        /// </summary>
        void ClearAnimationPanels();
    }
}
