
using UnityEngine;
namespace DalriRa
{
    /// <summary>
    /// A node in the Caldedor tree view, which gives access to its stored data, transform, type, id,
    /// name and mesh part count.
    /// </summary>
    public interface ICaldedorNode
    {
        /// <summary>
        /// Stores the CALDEDOR node data on the node.
        /// </summary>
        /// <param name="caldedorNodeData">Caldedor node data.</param>
        void SetCaldedorNodeData(CaldedorNodeData caldedorNodeData);

        /// <summary>
        /// Gets the CALDEDOR node data stored on the CALDEDOR node.
        /// </summary>
        /// <returns>Caldedor node data.</returns>
        CaldedorNodeData GetCaldedorNodeData();

        /// <summary>
        /// The Node's Transform
        /// </summary>
        /// <returns></returns>
        Transform GetNodeTransform();

        /// <summary>
        /// Gets the CALDEDOR type of the CALDEDOR node.
        /// </summary>
        /// <returns>The caldedor node type as a CaldedorNodeType.</returns>
        CaldedorNodeType GetCaldedorNodeType();

        /// <summary>
        /// Gets the CALDEDOR node id.
        /// </summary>
        /// <returns>The CALDEDOR node id.</returns>
        string GetCaldedorNodeID();

        /// <summary>
        /// Gets the CALDEDOR node name.
        /// </summary>
        /// <returns>The caldedor node name.</returns>
        string GetCaldedorNodeName();

        /// <summary>
        /// Gets the CALDEDOR node mesh part count.
        /// </summary>
        /// <returns>The caldedor node mesh part count.</returns>
        uint GetCaldedorMeshPartCount();
    }
}
