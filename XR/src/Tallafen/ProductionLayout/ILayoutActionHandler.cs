/*
 * Receiving side for production layout actions keyed by integer instance ids: adding, removing,
 * transforming, locking and grouping components, sealer lines, dimensions, poseables, point clouds
 * and slices. ComponentAdd returns Task<bool> and SliceComponentAdd a Task, so callers can await
 * them before acting on the new instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public interface ILayoutActionHandler
    {
        void SetActiveState(bool isActive);

        void HandleActionTableMode(bool isOn);

        /// <summary>
        /// The bool result is delivered through the Task, so it is only known once the add has
        /// completed.
        /// </summary>
        Task<bool> ComponentAdd(int instance, Guid modelId, bool isComponent, List<Guid> additiveExperiences);

        void SceneryComponentAdd(int sceneryInstance, int componentInstance, string meshName);

        void SubComponentAdd(int rootInstance, int componentInstance, string meshName);

        void ComponentRemove(int instance, bool isComponent);

        void ComponentTransform(int instance, Vector3 position, Vector3 rotation, bool isAnimating = true);

        void SealerGunLine(int instanceId, Vector3[] points);

        void EraseSealerLines(int instance);

        /// <summary>
        /// Singular counterpart of EraseSealerLines, both keyed by instance.
        /// </summary>
        void EraseSealerLine(int instance);

        void ComponentLock(int instance);

        void ComponentUnlock(int instance);

        void AutoDimension(int instance, Vector3 properties, Vector3 pointA, Vector3 pointB);

        void MissingComponentBounds(int instance, Vector3 vectorValue);

        void UngroupComponent(int instance, string nodeName);

        /// <summary>
        /// Undo counterpart of UngroupComponent, taking the same instance and node name.
        /// </summary>
        void UngroupComponentUndo(int instance, string nodeName);

        void PoseableComponentAdd(int instance, string poseableModelName);

        void PoseablePoseChange(int instance, int poseIndex);

        /// <summary>
        /// readOneInEvery is a uint here, matching the listener's AddPointCloud.
        /// </summary>
        void PointCloudAdd(int instanceId, Guid id, uint readOneInEvery);

        void PointCloudRemove(int instanceId);

        Task SliceComponentAdd(int instanceId, Guid outputId, Guid baseModelId, bool isComponent);

        void GroupingComponent(int instance, int groupIndex, Vector3 colour);

        void SetCaldedorProject(string caldedorProjectID);
    }
}
