using UnityEngine;

/// <summary>
/// Interface to recieve incoming Manipulation network events from host
/// </summary>
public interface IManipulationActionHandler
{
    /// <summary>
    /// Used to disable non-host client inputs to prevent them from trying to execute methods on the manipulator
    /// and causing local errors when manipulator is not present.
    /// </summary>
    /// <param name="isActive"></param>
    void SetActiveState(bool isActive);

    void NetworkedClearManipulationBox();

    void NetworkedEncapsulateModels(int index, bool grouped);

    /// <summary>
    /// The plane index selects which sectioning plane moves; the position is in the sender's world
    /// space.
    /// </summary>
    void NetworkedPositionSectioningPlane(int planeIndex, Vector3 position);

    /// <summary>
    /// The box transform travels as a Vector3 array, so sender and receiver must agree on the
    /// element order.
    /// </summary>
    void NetworkedManipulationBoxTransform(Vector3[] transformVectors);
}
