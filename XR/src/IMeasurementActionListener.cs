/*
 * Sending side of measurements: each call gives an instance id with mesh names and Unity points,
 * while the receiving handler takes positions as StringVector3Struct values.
 */
using UnityEngine;

/// <summary>
/// Interface for passing measurement methods
/// </summary>
public interface IMeasurementActionListener
{
    void SetActionHandler(IMeasurementActionHandler handler);
    /// <summary>
    /// Point-to-point and offset take two mesh and point pairs; floor and position take one.
    /// </summary>
    void MeasurementPointToPoint(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB);
    void MeasurementOffset(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB);
    void MeasurementPointToFloor(int instanceId, string mesh, Vector3 point);
    void MeasurementPosition(int instanceId, string mesh, Vector3 point);
}
