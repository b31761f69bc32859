using UnityEngine;

/// <summary>
/// Interface for passing manipulation methods over the network
/// </summary>
public interface IManipulationActionListener 
{
    void SetActionHandler(IManipulationActionHandler handler);

    void ClearManipulationBox();
    
    /// <summary>
    /// Network the argument (specified index)
    /// </summary>
    void EncapsulateModels(int index, bool grouped);

    void PositionSectioningPlane(int planeIndex, Vector3 position);

    /// <summary>
    /// The element order must match what NetworkedManipulationBoxTransform reads on the receiving
    /// side.
    /// </summary>
    void UpdateManipulationBoxTransform(Vector3[] vectors);
}
