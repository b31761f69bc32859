/*
 * Camera target, eye and up vector for a snapshot, each held as a string.
 */
using TMPro;
using UnityEngine;
using XR.CADLoad;

namespace XR.SnapshotSequence
{
    public interface ISnapshotCamera
    {
        string Target { get; }
        string Eye { get; }
        string UpVector { get; }
    }
}
