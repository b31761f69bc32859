/*
 * Wraps a point cloud as a guide object. Initialise either creates new point cloud data or pairs
 * with existing data, and uses this object's own transform as the active transform. It then builds
 * a component instance and box collider from Bounds and asks the media panel to recheck point
 * clouds, which Delete also does after removing the object.
 */
using System;
using Tallafen.Guides;
using Tallafen.Guides.UI;
using Tallafen.Guides.AutoPlayback;
using Tallafen.ProductionLayout;
using UnityEngine;

namespace Tallafen.Guides
{
    public class PointCloudObject: GuidesObject
    {
        /// <summary>
        /// The Id of the point cloud this object contains.
        /// </summary>
        public Guid Id { get; private set; }
        /// <summary>
        /// The amount of points being skipped for every point being read. 
        /// </summary>
        public uint ReadOneLineInEveryX { get; private set; }
        
        public void Initialise(bool isNew, string name, Guid id, uint readOneLineInEvery )
        {
            ObjectType = GuideObjectType.PointCloud;
            Id = id;
            Name = name;
            ReadOneLineInEveryX = readOneLineInEvery;

            if (isNew)
            {
                GuidesManager.Instance.DataManager.CreateNewPointCloudData(this);
            }
            else
            {
                DataManager.PairWithData(this, -1, -1);
            }
            
            // Set before the component instance and collider, which both read ActiveTransform.
            SetActiveTransform(transform);
            Thumbnail = GuideMediaManager.Instance.PointCloudSprite;

            CompInstance = ComponentInstance.EnsureComponentInstance(ActiveTransform.gameObject,ActiveTransform);
            CompInstance.SetBoundingBox(Bounds.center, Bounds.size);

            AddCollider();

            MediaPanel.Instance.PointCloudCheck();
        }
        
        public override void Delete()
        {
            base.Delete();
            MediaPanel.Instance.PointCloudCheck();
        }

        private void AddCollider()
        {
            var coll = gameObject.AddComponent<BoxCollider>();
            // BoxCollider.center is in local space, so the centre of Bounds is treated as a world
            // point and converted into this transform's space. The size is taken unchanged.
            var center = ActiveTransform.InverseTransformPoint(Bounds.center);
            coll.size = Bounds.size;
            coll.center = center;
        }

        public override void SetActiveState(bool active)
        {
            
        }

        public override void LoadAStep(Guid stepId)
        {
            
        }
        
        public override void UnloadAStep(Guid stepId)
        {
            
        }

        public override void SaveData(Guid stepId)
        {
        }
    }
}
