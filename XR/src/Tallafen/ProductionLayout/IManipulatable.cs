/*
 * Something that can be moved. It exposes current and original bounds, a centre offset, an up
 * rotation, its Transform and its world centre, and brackets each move between ManipulationStart
 * and ManipulationEnd.
 */
using Solrelia.Alignment;
using Tallafen.ProductionLayout.ComponentManipulationAnalysis;
using UnityEngine;
namespace Tallafen.ProductionLayout
{
    public interface IManipulatable
    {
        Vector3 Bounds { get; }
        Vector3 OriginalBounds { get; }
        Vector3 OriginalBoundsCentreOffset { get; }
        Quaternion RotationUp { get; }
        Transform Transform { get; }
        Vector3 WorldCentre { get; }

        void ManipulationStart(bool ignoreUndo = false);
        void ManipulationEnd();
    }
}
