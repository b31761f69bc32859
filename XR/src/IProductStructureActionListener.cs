/*
 * Sends outline changes per instance and path; colour travels as a Color here, whereas the handler
 * receives a string.
 */
using UnityEngine;

public interface IProductStructureActionListener
{
    void SetActionHandler(IProductStructureActionHandler handler);

    void SetOutlineState(int instanceId, string path, bool visibility);

    void SetOutlineColour(int instanceId, string path, Color colour);

    void RemoveOutlineChanges(int instanceId);
}
