/*
 * Declares the methods through which layout changes are passed on, with an ILayoutActionHandler
 * attached through SetActionHandler. Its members cover components (adding, removing, transforming,
 * locking, grouping, ungrouping, posing and slicing), sealer lines, auto dimensions, point clouds,
 * checklists, a Caldedor project and save info. Each component call identifies its target by an
 * int instance id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// The dissemater of Layout actions
    /// </summary>
    public interface ILayoutActionListener
    {
        void SetActionHandler(ILayoutActionHandler handler);

        void TableView(bool isOn);
        /// <summary>
        /// additiveExperiences defaults to null when no extra experiences come with the model.
        /// </summary>
        void ComponentAdd(int instanceId, Guid modelId, bool isComponent, List<Guid> additiveExperiences = null);
        void SceneryComponentAdd(int sceneryInstance, int componentInstance, string path);
        void SubComponentAdd(int sceneryInstance, int componentInstance, string path);
        void ComponentRemove(int instanceId, bool isComponent);
        void ComponentTransform(int instanceId, Vector3 position, Vector3 rotation);
        void ComponentLock(int instanceId);
        void ComponentUnlock(int instanceId);
        void SealerGunLine(int instanceId, Vector3[] points);
        void EraseSealerLines(int instanceId);
        void AutoDimension(int instanceId, int index, bool isOn, Vector3 pointA, Vector3 pointB);
        void MissingComponentBounds(int instanceId, Vector3 bounds);
        void UngroupComponent(int instanceId, string nodeName);
        /// <summary>
        /// Pairs with UngroupComponent and takes the same instance id and node name.
        /// </summary>
        void UngroupComponentUndo(int instanceId, string nodeName);
        void PosedComponentAdd(int instanceId, string posedModelName);
        void PoseablePoseChange(int instanceId, int poseIndex);
        void PointCloudAdd(int instanceId, System.Guid id, uint readOneInEveryX);
        void PointCloudRemove(int instanceId);
        void SliceComponentAdd(int instanceId, System.Guid outputId, System.Guid baseModelId, bool isComponent);

        void ChecklistLoad(bool isInstanceLoad, string checklistID);
        void ChecklistStepChanged(int stepIndex);
        /// <summary>
        /// A step edit sends the step index, an int modification kind and the new content as a
        /// string.
        /// </summary>
        void ChecklistStepModify(int stepIndex, int modificationType, string modificationContent);

        void GroupComponent(int instanceId, int groupId, Vector3 colour);

        void OpenCaldedorProject(string caldedorProjectID);
        void CloseCaldedorProject();

        void UpdateLayoutSaveInfo(string experienceName, string experienceID, string lastModifiedDateTime, bool hasBeenSaved);
        /// <summary>
        /// This is the only member that returns a value; every other member reports an action.
        /// </summary>
        bool ProcessingState();
    }
}
