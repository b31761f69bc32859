using System;

namespace DalriRa
{
    /// <summary>
    /// A Caldedor item that can be shown or hidden, tied to a parent workzone when it is initialised,
    /// and that supplies the callbacks for row selection and toggling.
    /// </summary>
    public interface ICaldedorUpdatable
    {
        /// <summary>
        /// Initializes the updatable.
        /// </summary>
        /// <param name="parentWorkzone">Parent workzone.</param>
        void Initialize(WorkzoneNodeData parentWorkzone);

        /// <summary>
        /// Sets the visibility of the CALDEDOR updatable.
        /// </summary>
        /// <param name="visible">If set to <c>true</c> visible.</param>
        void SetCaldedorUpdatableVisibility(bool visible);

        /// <summary>
        /// Gets the type of the CALDEDOR node.
        /// </summary>
        /// <returns>The caldedor node type as a CaldedorNodeType.</returns>
        CaldedorNodeType GetCaldedorNodeType();

        /// <summary>
        /// Gets the caldedor node id.
        /// </summary>
        /// <returns>The caldedor node id.</returns>
        string GetCaldedorNodeID();

        /// <summary>
        /// Gets the caldedor node name.
        /// </summary>
        /// <returns>The caldedor node name.</returns>
        string GetCaldedorNodeName();

        /// <summary>
        /// Gets the action to be performed when a row has been selected.
        /// </summary>
        /// <returns>The on UI row selected action.</returns>
        Action GetOnUIRowSelectedAction();

        /// <summary>
        /// Gets the action to be performed when a row has been toggled.
        /// </summary>
        /// <returns>The on UI row toggle selection action.</returns>
        Action<bool> GetOnUIRowToggleSelectionAction();
    }
}
