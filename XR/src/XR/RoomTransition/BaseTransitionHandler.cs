/*
 * Sets up the room-transition machinery for loaded models: two kinematic trigger spheres that
 * follow the main camera, one QuadTreeManager per model root, and a shared hidden box mesh that
 * can be toggled. Initialise attaches a manager to a model root and sizes it from the model's
 * scaled diagonal, which also raises the UI slider limits. AddModel does the same with a fixed
 * size of 2. Both record the holder object the manager returns and tag mesh nodes or renderers
 * with QuadTreeBoxContainer components. Sphere radii are stored and pushed to the colliders
 * whenever they exist. Holders are tracked in a list and a dictionary that Destroy keeps in step.
 */
using UnityEngine;
using System.Collections.Generic;
using XR.QuadTree;
using XR.CADLoad;

namespace XR.RoomTransition
{
    public class BaseTransitionHandler : MonoBehaviour
    {
        /// <summary>
        /// Model diagonals up to this length, in scaled world units, count as small: the quad tree
        /// gets the small size and the sliders get the small outer limit.
        /// </summary>
        [SerializeField] private float _smallTransitioningLimit = 050f;
        [SerializeField] private int _smallTransitioningSize = 02;
        [SerializeField] private float _smallOuterRadiusLimit = 020f;

        /// <summary>
        /// Diagonals of this length or more count as large; anything strictly between the small and
        /// large limits takes the medium size and medium outer limit.
        /// </summary>
        [SerializeField] private float _largeTransitioningLimit = 150f;
        [SerializeField] private int _largeTransitioningSize = 10;
        [SerializeField] private float _largeOuterRadiusLimit = 100f;

        [SerializeField] private int _mediumTransitioningSize = 05;
        [SerializeField] private float _mediumOuterRadiusLimit = 050f;

        /// <summary>
        /// Radii waiting to be applied to the inner and outer trigger colliders. UpdateSpheres
        /// overwrites them even before the colliders exist, and Update applies them once after
        /// Initialise.
        /// </summary>
        private float _innerSphereSize = 3.5f;
        private float _outerSphereSize = 5f;

        private GameObject _surroundsSphere;

        /// <summary>
        /// Keyed by the holder GameObject that QuadTreeManager.Initialise returns, so Destroy can
        /// find the manager component from the holder alone. _quadTreeHolders lists the same
        /// holders for the enable and disable passes.
        /// </summary>
        private readonly Dictionary<GameObject, QuadTreeManager> _quadTreeManagers = new Dictionary<GameObject, QuadTreeManager>();
        private readonly List<GameObject> _quadTreeHolders = new List<GameObject>();

        private GameObject _boxContainer;
        private Material _boxMaterial;

        private SphereCollider _innerSphere;
        private SphereCollider _outerSphere;

        //Flag to tell the late update once all components of the player have been instantiated
        private bool _initialised;
        /// <summary>
        /// _setup stops Update from reapplying the stored radii after its first successful pass;
        /// _active records whether the box container is currently shown.
        /// </summary>
        private bool _setup;
        private bool _active;

        public virtual void Initialise(Bounds modelBounds, Material boxMaterial, GameObject modelRoot, bool baseScenery)
        {
            // If either collider is missing the surrounds are set up here, so the first Initialise
            // call also binds this object to the main camera.
            if (_innerSphere == null || _outerSphere == null) InitialisePlayerSurrounds();

            _boxMaterial = boxMaterial;

            if (_boxContainer == null)
            {
                // The box container is built once and shared by all models: a cube with its
                // collider removed, using the shared material, and hidden until ToggleBoxContainer
                // shows it.
                _boxContainer = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _boxContainer.name = "ContainingBoundingBox";
                BoxCollider boxCollider = _boxContainer.GetComponent<BoxCollider>();
                if (boxCollider)
                {
                    // A BoxCollider is not a GameObject, so this resolves to Object.Destroy rather
                    // than this class's Destroy(GameObject).
                    Destroy(boxCollider);
                }
                _boxContainer.SetActive(false);
                _boxContainer.GetComponent<MeshRenderer>().material = _boxMaterial;
                _boxContainer.transform.localPosition = Vector3.zero;
            }

            QuadTreeManager quadtreeManager = modelRoot.GetComponent<QuadTreeManager>();
            if (quadtreeManager == null)
            {
                // Scaling both min and max by the x lossy scale multiplies their distance by that
                // factor. For example, bounds from (0,0,0) to (30,40,0) at scale 2 give 100, a
                // medium model. Only the x component of the scale is used.
                float quadTreeSize = CalculateQuadTreeSize(Vector3.Distance(modelBounds.min * modelRoot.transform.lossyScale.x,modelBounds.max * modelRoot.transform.lossyScale.x));
                quadtreeManager = modelRoot.AddComponent<QuadTreeManager>();
                quadtreeManager.QuadTreeDepth = quadTreeSize;
                quadtreeManager.QuadTreeHeight = quadTreeSize;
                quadtreeManager.QuadTreeWidth = quadTreeSize;
                // Passes Destroy as a callback. When it is invoked with a holder, Destroy takes
                // that holder out of both collections and removes the manager component.
                GameObject quadTreeHolder = quadtreeManager.Initialise(modelBounds, Destroy, baseScenery);
                _quadTreeHolders.Add(quadTreeHolder);
                _quadTreeManagers.Add(quadTreeHolder, quadtreeManager);
                GenerateBoxes(quadtreeManager);
            }
            else
            {
                // A root that already has a manager is not re-registered or re-boxed; only base
                // scenery is repositioned to the new bounds.
                if (baseScenery)
                {
                    quadtreeManager.RepositionAsBaseScenery(modelBounds);
                }
            }

            _initialised = true;
        }

        // Just to parent sphere to camera position
        public void InitialisePlayerSurrounds()
        {
            // worldPositionStays false puts this object at the camera's local origin, so both
            // spheres centre on the camera and move with it.
            transform.SetParent(Camera.main.gameObject.transform, false); //Bind to starting player camera for reference in transitioning
                                                                          //sphere in future
            if (!gameObject.GetComponent<Rigidbody>())
            {
                Rigidbody rb = gameObject.AddComponent<Rigidbody>(); //add rigidbody to sphere for physics
                rb.useGravity = false;
                rb.isKinematic = true;

                _innerSphere = gameObject.AddComponent<SphereCollider>();
                // The radius starts at 0 so nothing is triggered until Update or UpdateSpheres
                // sets a real size.
                _innerSphere.radius = 0;
                _innerSphere.isTrigger = true;
            }

            if (_surroundsSphere == null)
            {
                // The outer sphere lives on its own child so it can sit on the UserSurrounds layer
                // with its own rigidbody, apart from the inner collider on this object.
                _surroundsSphere = new GameObject("SurroundsSphere");
                _surroundsSphere.transform.SetParent(transform);
                _surroundsSphere.transform.localPosition = Vector3.zero;
                _surroundsSphere.layer = LayerMask.NameToLayer("UserSurrounds");

                Rigidbody rb = _surroundsSphere.AddComponent<Rigidbody>();  //add rigidbody to outer sphere for physics
                rb.useGravity = false;
                rb.isKinematic = true;

                _outerSphere = _surroundsSphere.AddComponent<SphereCollider>();
                _outerSphere.radius = 0;
                _outerSphere.isTrigger = true;
            }
        }

        /// <summary>
        /// Unlike Initialise, this uses a fixed quad tree size of 2, leaves the UI slider limits
        /// alone, and does not set up the spheres or the box container. It also runs GenerateBoxes
        /// even when the root already had a manager.
        /// </summary>
        public void AddModel(Bounds ModelBounds, GameObject modelRoot, bool baseScenery)
        {
            QuadTreeManager quadtreeManager = modelRoot.GetComponent<QuadTreeManager>();        // boolean for base scenery required so we can add a single model with options for sibiling models. These will be handled later
            if (quadtreeManager == null)
            {
                quadtreeManager = modelRoot.AddComponent<QuadTreeManager>();
                quadtreeManager.QuadTreeDepth = 2;
                quadtreeManager.QuadTreeHeight = 2;
                quadtreeManager.QuadTreeWidth = 2;
                GameObject quadTreeHolder = quadtreeManager.Initialise(ModelBounds, Destroy, baseScenery);
                _quadTreeHolders.Add(quadTreeHolder);
                _quadTreeManagers.Add(quadTreeHolder, quadtreeManager);
            }

            GenerateBoxes(quadtreeManager);
        }

        public void ActivateQuadTrees()
        {
            // Destroyed holders compare equal to null under Unity's object equality. They are
            // collected first and removed after the loop, because removing from a list during
            // foreach throws.
            List<GameObject> destroyedHolders = new List<GameObject>();
            foreach (GameObject quadtreeHolder in _quadTreeHolders)
            {
                if (quadtreeHolder == null)
                {
                    destroyedHolders.Add(quadtreeHolder);
                }
                else
                {
                    quadtreeHolder.SetActive(true);
                }
            }

            foreach (GameObject destroyedHolder in destroyedHolders)
            {
                _quadTreeHolders.Remove(destroyedHolder);
            }
        }

        public void InitialiseBoundingBox(GameObject box)
        {
            // Requires Initialise to have created the box container and an object named
            // ModelContainer to exist. Once the box is parented here, ToggleBoxContainer can show
            // it.
            _boxContainer.transform.SetParent(GameObject.Find("ModelContainer").transform);
            _boxContainer.transform.localPosition = box.transform.localPosition;
            _boxContainer.transform.localRotation = box.transform.localRotation;
            _boxContainer.transform.localScale = box.transform.localScale;
        }

        public void UpdateSpheres(float InnerSphereRadius, float OuterSphereRadius)
        {
            _innerSphereSize = InnerSphereRadius;
            _outerSphereSize = OuterSphereRadius;

            // The radii are stored regardless, so a call made before the colliders exist still
            // takes effect through Update.
            if (_innerSphere != null && _outerSphere != null)
            {
                _innerSphere.radius = _innerSphereSize;
                _outerSphere.radius = _outerSphereSize;
            }
        }

        public void DisableQuadTrees()
        {
            // Destroyed holders are skipped but stay in the list until ActivateQuadTrees or
            // Destroy removes them.
            foreach (GameObject quadtreeHolder in _quadTreeHolders)
            {
                if (quadtreeHolder != null)
                {
                    quadtreeHolder.SetActive(false);
                }
            }
        }

        public void EnableQuadTrees()
        {
            foreach (GameObject quadtreeHolder in _quadTreeHolders)
            {
                if (quadtreeHolder != null)
                {
                    quadtreeHolder.SetActive(true);
                }
            }
        }

        private void GenerateBoxes(QuadTreeManager quadTreeManager)
        {
            List<MeshNodeViewModel> baseSceneryList = new List<MeshNodeViewModel>();

            // GetComponentsInChildren fills the list in place and includes the manager's own
            // object, but only active objects.
            quadTreeManager.GetComponentsInChildren(baseSceneryList);

            Transform transformReference = quadTreeManager.transform;

            // With more than six mesh nodes, each node that has no direct child carrying a
            // MeshNodeViewModel gets a box. For example, a root with six leaf children gives seven
            // nodes and six boxes, and the root is skipped. With six or fewer nodes, every
            // renderer under the first node gets a box instead.
            if (baseSceneryList.Count > 6)
            {
                bool meshNodesFound = false;
                int childNum = 0;
                foreach (MeshNodeViewModel meshNode in baseSceneryList)
                {
                    // childNum is read afresh for each node and meshNodesFound is cleared after
                    // each check, so each node is judged only on its own direct children.
                    childNum = meshNode.gameObject.transform.childCount;

                    for (int i = 0; i < childNum; ++i)
                    {
                        if (meshNode.transform.GetChild(i).GetComponent<MeshNodeViewModel>())
                        {
                            meshNodesFound = true;
                            break;
                        }
                    }

                    if (!meshNodesFound)
                    {
                        meshNode.gameObject.AddComponent<QuadTreeBoxContainer>().DetermineBoxSize(meshNode, transformReference);
                    }

                    meshNodesFound = false;
                }
            }
            else
            {
                List<Renderer> rendererList = new List<Renderer>();

                // Needs at least one MeshNodeViewModel; with none, indexing the empty list throws.
                baseSceneryList[0].GetComponentsInChildren(rendererList);

                foreach (Renderer boundRenderer in rendererList)
                {
                    boundRenderer.gameObject.AddComponent<QuadTreeBoxContainer>().DetermineBoxSize(boundRenderer, transformReference);
                }
            }
        }

        /// <summary>
        /// With the default field values, a diagonal of at most 50 gives size 2 and limit 20, one
        /// of at least 150 gives size 10 and limit 100, and anything between gives 5 and 50. This
        /// requires TransitionInterfaceManager.Instance to be set.
        /// </summary>
        private int CalculateQuadTreeSize(float dimension)
        {
            if (dimension <= _smallTransitioningLimit)
            {
                TransitionInterfaceManager.Instance.SetInnerOuterLimits(_smallOuterRadiusLimit);
                return _smallTransitioningSize;
            }
            else if (dimension >= _largeTransitioningLimit)
            {
                TransitionInterfaceManager.Instance.SetInnerOuterLimits(_largeOuterRadiusLimit);
                return _largeTransitioningSize;
            }
            else
            {
                TransitionInterfaceManager.Instance.SetInnerOuterLimits(_mediumOuterRadiusLimit);
                return _mediumTransitioningSize;
            }
        }

        /// <summary>
        /// The holder must be a key in _quadTreeManagers or the indexer throws. The inner Destroy
        /// call receives a QuadTreeManager, so it resolves to Object.Destroy and removes the
        /// component instead of recursing.
        /// </summary>
        protected virtual void Destroy(GameObject quadTreeHolder)
        {
            _quadTreeHolders.Remove(quadTreeHolder);
            Destroy(_quadTreeManagers[quadTreeHolder]);
            _quadTreeManagers.Remove(quadTreeHolder);
        }

        protected void ToggleBoxContainer()
        {
            // Does nothing until InitialiseBoundingBox has parented the box. After that, the first
            // call shows it and the next call hides it.
            if (_boxContainer != null && _boxContainer.transform.parent != null)
            {
                _active = !_active;
                _boxContainer.SetActive(_active);
            }
        }

        private void Update()
        {
            // Applies the stored radii on the first frame after Initialise in which both colliders
            // exist, then stops.
            if (!_setup && _initialised)
            {
                if (_innerSphere != null && _outerSphere != null)
                {
                    _innerSphere.radius = _innerSphereSize;
                    _outerSphere.radius = _outerSphereSize;
                    _setup = true;
                }
            }
        }
    }
}
