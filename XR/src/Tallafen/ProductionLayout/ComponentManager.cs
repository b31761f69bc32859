using System;
using System.Collections.Generic;
using XR.CADLoad;
using XR.External;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Manages the instantiation and removal of components, keeps track of what's active and where
    /// </summary>
    public class ComponentManager : BaseComponentManager
    {
        /// <summary>
        /// Initialised in Awake, so it must be assigned in the inspector before the scene loads.
        /// </summary>
        [SerializeField] private ResetComponentManager _resetManager;

        /// <summary>
        /// Instance ids of movable components whose meshes were added to navigation.
        /// </summary>
        private readonly HashSet<int> _movableNavigationIds = new HashSet<int>();

        public override void Add(GameObject meshContainer, CADFile cadfile, LayoutComponent componentLayout, int instanceId, bool isRepositioned)
        {
            base.Add(meshContainer, cadfile, componentLayout, instanceId, isRepositioned);

            // Only movable components are added to the navigation meshes; other types are stored
            // in the base manager only.
            if (componentLayout.Type == LayoutComponent.ComponentType.Movable)
            {
                NavigationManager.Instance.AddMeshes(meshContainer.transform);
                _movableNavigationIds.Add(instanceId);
            }
        }

        public override void AddFixedAssembly(CADFile cadfile, int instanceId, GameObject meshContainer, bool storeLayout = true, LayoutComponent sceneryLayout = null, int[] guideRefs = null, CADAssembly assembly = null)
        {
            // The assembly argument is not passed on to the base call.
            base.AddFixedAssembly(cadfile, instanceId, meshContainer, storeLayout, sceneryLayout, guideRefs);

            // Add the mesh to the navigation mesh for goods pathing
            NavigationManager.Instance.AddMeshes(meshContainer.transform);
        }

        public override void Remove(int instanceId, GameObject instance)
        {
            AssemblyDictionary.Instance.RemoveAssembly(instanceId);

            // Navigation meshes are removed for movable and scenery instances; the assembly record is
            // dropped before the base removal in every case.
            if(_movableNavigationIds.Remove(instanceId) || HasSceneryInstance(instanceId))
            {
                NavigationManager.Instance.RemoveMeshes(instance.transform, true);
            }
            base.Remove(instanceId, instance);
        }

        /// <summary>
        /// This replaces the base Awake, so anything the base class does there does not run; the
        /// static Instance is set here instead.
        /// </summary>
        protected override void Awake()
        {
            // Store a reference to this layout's Component Manager
            ComponentManager.Instance = this;

            _resetManager.Initialise();
        }

        /// <summary>
        /// moves the ComponentsRoot in world space by whatever final distance it was moved by;
        /// this results in all placed layout components being translated by the given amount,
        /// without altering their relative positions.
        /// </summary>
        /// <param name="desiredTranslation"></param>
        public void TranslateComponentsRoot(Vector3 desiredTranslation, bool _respectHeight)
        {
            Debug.LogWarningFormat("Translating Components Root by ({0}, {1}, {2})", desiredTranslation.x, desiredTranslation.y, desiredTranslation.z);

            if (_respectHeight)
            {
                transform.position += desiredTranslation;
            }
            else
            {
                // With height ignored, only x and z move, so the layout stays at its current floor
                // height.
                transform.position += new Vector3(desiredTranslation.x, 0, desiredTranslation.z);
            }
        }

        /// <summary>
        /// rotates the ComponentsRoot by whatever final amount it has been rotated about the vertical (y) axis;
        /// this results in all placed layout components being rotated by the given amount,
        /// without altering their relative positions or rotations.
        /// </summary>
        /// <param name="desiredRotation">World space rotation</param>
        public void RotateComponentsRootAboutUpAxis(Quaternion desiredRotation, Vector3 pointToRotateAround)
        {
            // Only the yaw of the given rotation is used, and it is negated; for example a
            // rotation with a yaw of 30° turns the root by -30° around the given point.
            var rotationAngle = -desiredRotation.eulerAngles.y;
            Debug.LogWarningFormat("Rotating Components Root about up axis by {0}°", rotationAngle);

            transform.RotateAround(pointToRotateAround, Vector3.up, rotationAngle);
        }
    }
}
