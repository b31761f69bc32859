/*
 * Try-pattern lookup of a mesh node view model by its instance name.
 */
using TMPro;
using UnityEngine;
using XR.CADLoad;

namespace XR.SnapshotSequence
{
    public interface IMeshNodeLookup
    {
        bool TryGetMeshNodeForInstance(string instanceName, out MeshNodeViewModel meshNode);
    }
}
