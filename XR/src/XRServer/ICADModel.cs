using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// The shared CADModel behaviour
    /// </summary>
    public interface ICADModel
    {
        /// <summary>
        /// The name of the component selected at present.
        /// </summary>
        string SelectedComponent { get; }

        /// <summary>
        /// Select the named component to move, broadcast to all clients
        /// </summary>
        /// <param name="instanceName">The transform name of the component</param>
        void SelectComponent(string instanceName);

        /// <summary>
        /// Signals that the CADModel has shown all components
        /// </summary>
        void ComponentAllShown();

        /// <summary>
        /// Signals that the CADModel has been hidden a component
        /// </summary>
        void ComponentHidden(string instanceName);

        /// <summary>
        /// Signals that the CADModel has been selected a component
        /// </summary>
        void ComponentSelected(string instanceName);

        /// <summary>
        /// Signals that the CADModel has been shown a component
        /// </summary>
        void ComponentShown(string instanceName);

        /// <summary>
        /// Loads the model
        /// </summary>
        /// <param name="tallafenType">The experience type</param>
        /// <param name="additionalExperienceIds">The additional experience ids</param>
        /// <param name="modelID">The model id</param>
        /// <param name="tallafenId">The experience id</param>
        void LoadModel(ExperienceType tallafenType, string[] additionalExperienceIds, string modelID, string tallafenId, bool useLayoutHeightOffset);

        /// <summary>
        /// Notify the parent object to refresh with the current model's transform
        /// </summary>
        void RefreshTransform();

        /// <summary>
        /// Set the model transform, broadcast to all clients
        /// </summary>
        /// <param name="position">The model position</param>
        /// <param name="rotation">The model rotation euler angles</param>
        void SetTransform(Vector3 position, Vector3 rotation, float scale);
    }
}
