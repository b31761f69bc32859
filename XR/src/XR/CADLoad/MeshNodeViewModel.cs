/*
 * Holds persistent state for one model part: import-time bounds and global scale, an instance
 * name, tree depth, a hidden flag, and the original materials while the part is shown transparent.
 * Scaling acts on the container given to SetParent rather than on the part itself. FitBoundingBox,
 * FullScale and FitToOriginalScale compute a target scale and write it to that container either at
 * once or through the AnimateScale coroutine, so SetParent must run first. ChangeMaterials(true)
 * caches the original materials that ChangeMaterials(false) later restores. Gaze and selection
 * events are forwarded to ApplicationManager, while the label point, tree level, outline and
 * assembly node are resolved on first read.
 */
using System.Collections;
using System.Collections.Generic;
using Tallafen.ProductionLayout;
using Solrelia.GraphicsSettings;
using DalvoNia;
using UnityEngine;
using XR.General;
using XR.Utility;

namespace XR.CADLoad
{
    /// <summary>
    /// Each model part has a MeshNodeViewModel script attached,
    /// this contains properties for that part that are persistent.
    /// </summary>
    public class MeshNodeViewModel : MonoBehaviour, IOutlinable, IGazeEnterExitHandler, ISelectionHandler
    {
        /// <summary>
        /// Original materials for each child, indexed like the children, captured the first time
        /// the part turns transparent and reused when restoring.
        /// </summary>
        private Material[][] _materials;
        /// <summary>
        /// Scale written to the _parent container; the Scale property returns its X component.
        /// </summary>
        private Vector3 _targetScale = new Vector3(1, 1, 1);
        /// <summary>
        /// Animation state for AnimateScale: progress from 0 to 1, together with the start scale
        /// and start time below.
        /// </summary>
        private float _scaleProgress;
        private Transform _parent;
        /// <summary>
        /// Local scale recorded by SetParent and restored by ResetToOriginalScale.
        /// </summary>
        private Vector3 _initialScale;
        private Vector3 _startScale;
        private float _scaleTime;
        /// <summary>
        /// Zero means the label point has not been computed yet; LabelPoint then fills it on
        /// demand.
        /// </summary>
        private Vector3 _vertexPoint = Vector3.zero;
        /// <summary>
        /// Stays -1 until GetLevel computes the depth below a given top transform.
        /// </summary>
        private int _treeLevel = -1;
        private int[] _nodeRef;
        /// <summary>
        /// Set by SelfGenerateBounds; it switches Outline to a component on this object and stops
        /// AssemblyNode lookups.
        /// </summary>
        private bool _isManikin;
        private CADNode _node;
        private OutlineExt _manikinOutlineOverride;
        public string InstanceName;

        /// <summary>
        /// MeshBoundingBox set at import to calculate
        /// the scale of the mesh and is saved in the ViewModel
        /// </summary>
        public Vector3 CentreR { get; set; }
        public Vector3 GlobalScale { get; set; }
        public Bounds MeshBounds { get; set; }
        public Bounds RendererBounds { get; set; }
        public bool BoundsRecalculated { get; private set; }
        public Vector3 LabelPoint
        {
            get
            {
                if (_vertexPoint == Vector3.zero)
                {
                    GetLabelPoint();
                }
                return _vertexPoint;
            }
        }
        public Vector3 ViewRotation { get; set; }
        public float Scale
        {
            get { return _targetScale.x; }
        }
        public bool IsHidden { get; private set; }
        private bool? _isRendererLeafNode;

        /// <summary>
        /// Cached after the first read; true when this object carries its own Renderer.
        /// </summary>
        public bool IsRendererLeafNode
        {
            get
            {
                if (_isRendererLeafNode == null)
                {
                    _isRendererLeafNode = GetComponent<Renderer>() != null;
                }

                return _isRendererLeafNode.Value;
            }
        }

        public int TreeLevel
        {
            get
            {
                if (_treeLevel != -1)
                {
                    return _treeLevel;
                }
                // Reading the level before GetLevel has run logs an error and returns 0.
                Debug.LogError($"{name}: Tree level has not been set!");
                return 0;
            }
        }
        public OutlineExt Outline
        {
            get
            {
                if (_isManikin)
                {
                    // A manikin gets its own OutlineExt, added on first use and reused afterwards.
                    if (_manikinOutlineOverride == null)
                    {
                        _manikinOutlineOverride = gameObject.AddComponent<OutlineExt>();
                    }
                    return _manikinOutlineOverride;
                }

                return AssemblyNode.Outline;
            }
        }
        public CADAssembly Assembly { get; private set; }
        public int[] NodeRef { get { return _nodeRef; } }
        public CADNode AssemblyNode
        {
            get
            {
                // Without a cached node, the owning Assembly set through SetAssembly is asked for
                // this transform's node, and SetNodeVM(this) is called on it. _node is then
                // returned as it stands, so that call must assign it (for example through
                // SetAssemblyNode) to give a non-null result.
                if (_node == null && !_isManikin)
                {
                    Assembly.GetNode(transform).SetNodeVM(this);
                }
                return _node;
            }
        }

        /// <summary>
        /// Copies import data from another part and multiplies GlobalScale and both bounds' centres
        /// and extents by the factor; CentreR, ViewRotation and the name are copied unchanged. For
        /// example, extents (1, 2, 3) at scale 0.5 become (0.5, 1, 1.5).
        /// </summary>
        internal void Clone(MeshNodeViewModel original, float scale)
        {
            CentreR = original.CentreR;
            GlobalScale = original.GlobalScale * scale;
            InstanceName = original.InstanceName;
            ViewRotation = original.ViewRotation;
            Bounds bounds = original.MeshBounds;
            bounds.center = bounds.center * scale;
            bounds.extents = bounds.extents * scale;
            MeshBounds = bounds;
            bounds = original.RendererBounds;
            bounds.center = bounds.center * scale;
            bounds.extents = bounds.extents * scale;
            RendererBounds = bounds;
        }

        /// <summary>
        /// Frees the resources of the direct children. It destroys the materials read from each
        /// MeshRenderer, destroys the MeshFilter's mesh and removes the MeshFilter, but keeps the
        /// child GameObjects and their renderers.
        /// </summary>
        public void Clear()
        {
            foreach (Transform child in transform)
            {
                if (child.GetComponent<MeshRenderer>() is { } mr)
                {
                    for (int j = 0; j < mr.materials.Length; j++)
                    {
                        Destroy(mr.materials[j]);
                        mr.materials[j] = null;
                    }
                }

                if (child.GetComponent<MeshFilter>() is { } mf)
                {
                    if (mf.sharedMesh != null)
                    {
                        Destroy(mf.sharedMesh);
                    }

                    if (child.GetComponent<MeshFilter>().sharedMesh != null)
                    {
                        Destroy(mf.sharedMesh);
                    }

                    Destroy(mf);
                }
            }
        }

        public void SetInstanceName(string instance)
        {
            InstanceName = instance;
        }

        /// <summary>
        /// In local mode the part is reparented without keeping its world transform, and its former
        /// world scale becomes its local scale; for example, a lossy scale of 0.01 stays 0.01
        /// locally under the new parent. In world mode Unity keeps the world transform. Either way,
        /// the resulting local scale is stored for ResetToOriginalScale, and the parent becomes the
        /// container that the scaling methods resize.
        /// </summary>
        public void SetParent(Transform parent, bool isWorldSpace = true)
        {
            if (!isWorldSpace)
            {
                Vector3 lastScale = transform.lossyScale;
                transform.SetParent(parent, false);
                transform.localScale = lastScale;
            }
            else
            {
                transform.SetParent(parent, true);
            }
            _initialScale = transform.localScale;
            _parent = parent;
        }

        /// <summary>
        /// Every direct child is expected to carry a Collider and a MeshRenderer. Going transparent
        /// disables the colliders and swaps every material slot for the shared transparent
        /// material, keeping the slot count. Going back re-enables the colliders and reassigns the
        /// cached originals, so a transparent call has to come first.
        /// </summary>
        public void ChangeMaterials(bool isTransparent)
        {
            bool initialised = _materials != null;
            Material targetMaterial = GraphicsSettingsManager.Instance.ModelMaterials.TransparentMaterial;
            if (isTransparent)
            {
                // Originals are cached only on the first transparent call, so repeated transparent
                // calls do not overwrite them with the transparent material.
                if (!initialised)
                {
                    _materials = new Material[transform.childCount][];
                }

                for (int i = 0; i < transform.childCount; i++)
                {
                    transform.GetChild(i).GetComponent<Collider>().enabled = false;
                    MeshRenderer mr = transform.GetChild(i).GetComponent<MeshRenderer>();
                    if (!initialised)
                    {
                        _materials[i] = new Material[mr.materials.Length];
                        mr.materials.CopyTo(_materials[i], 0);
                    }
                    if (_materials[i].Length == 1)
                    {
                        mr.material = targetMaterial;
                    }
                    else
                    {
                        Material[] transparentMaterials = new Material[_materials[i].Length];
                        for (int j = 0; j < _materials[i].Length; j++)
                        {
                            transparentMaterials[j] = targetMaterial;
                        }
                        mr.materials = transparentMaterials;
                    }
                }
            }
            else
            {
                for (int i = 0; i < transform.childCount; i++)
                {
                    transform.GetChild(i).GetComponent<Collider>().enabled = true;
                    MeshRenderer mr = transform.GetChild(i).GetComponent<MeshRenderer>();
                    if (_materials[i].Length == 1)
                    {
                        mr.material = _materials[i][0];
                    }
                    else
                    {
                        mr.materials = _materials[i];
                    }
                }
            }
        }

        /// <summary>
        /// Scales the container so that the part's bounding-box diagonal, divided by GlobalScale.x,
        /// comes to about one unit. MeshBounds is used when its X extent is positive, otherwise
        /// RendererBounds. For example, min (0,0,0) and max (2,2,1) give a diagonal of 3; with
        /// GlobalScale.x 1 and local scale 1, each target axis becomes 1/3. A zero-size box leaves
        /// everything unchanged.
        /// </summary>
        public void FitBoundingBox(bool animate = true)
        {
            Bounds bounds = MeshBounds.extents.x > 0 ? MeshBounds : RendererBounds;
            float boundingBoxSize = Vector3.Distance(bounds.min, bounds.max) / GlobalScale.x;
            if (boundingBoxSize > 0)
            {
                _targetScale.x = 1 / (boundingBoxSize * transform.localScale.x);
                _targetScale.y = 1 / (boundingBoxSize * transform.localScale.y);
                _targetScale.z = 1 / (boundingBoxSize * transform.localScale.z);
                // This object sits under the container, so while the container is inactive no
                // coroutine can run on it and the scale is applied at once.
                if (animate && _parent.gameObject.activeInHierarchy)
                {
                    _startScale = _parent.localScale;
                    StartCoroutine(AnimateScale());
                }
                else
                {
                    _parent.localScale = _targetScale;
                }
            }
        }
        /// <summary>
        /// Sets the container at once to the CAD file's unit scale on every axis.
        /// </summary>
        public void FullScale()
        {
            _targetScale = Vector3.one * ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
            _parent.localScale = _targetScale;
        }
        /// <summary>
        /// Animates the container to a uniform boxScale when that differs from its current scale,
        /// and does nothing before SetParent has run.
        /// </summary>
        public void FitToOriginalScale(float boxScale)
        {
            if (_parent != null)
            {
                _startScale = _parent.localScale;
                _targetScale = Vector3.one * boxScale;
                if (_startScale != _targetScale)
                {
                    StartCoroutine(AnimateScale());
                }
            }
        }
        public void ResetToOriginalScale()
        {
            transform.localScale = _initialScale;
        }
        /// <summary>
        /// Unions the world-space bounds of all renderers below this object, uses the result for
        /// both bounds properties and marks the part as a manikin. With no renderers the bounds
        /// stay at their default of zero size; in tabletop layout the size is multiplied by 10.
        /// </summary>
        public void SelfGenerateBounds()
        {
            Bounds combinedBounds = default;
            Renderer[] rends = GetComponentsInChildren<Renderer>();
            int rendsLength = rends.Length;
            for (int i = 0; i < rendsLength; i++)
            {
                if (i == 0)
                {
                    combinedBounds = new Bounds(rends[i].bounds.center, rends[i].bounds.size);
                }
                else
                {
                    combinedBounds.Encapsulate(rends[i].bounds);
                }
            }

            if (LayoutBehaviour.Instance.IsTableTop)
            {
                combinedBounds.size *= 10;
            }
            _isManikin = true;
            MeshBounds = combinedBounds;
            RendererBounds = combinedBounds;
        }
        public void RecalculateBounds()
        {
            Bounds combinedBounds = default;
            var meshRenderer = GetComponent<Renderer>();
            if (meshRenderer)
            {
                // The part's world rotation is set to identity for a moment so the renderer's
                // axis-aligned bounds match the unrotated mesh, then the local rotation is put
                // back.
                Quaternion currentRot = transform.localRotation;
                transform.rotation = Quaternion.identity;
                combinedBounds = new Bounds(meshRenderer.bounds.center, meshRenderer.bounds.size);
                transform.localRotation = currentRot;
            }
            else
            {
                Renderer[] rends = GetComponentsInChildren<Renderer>();

                // Only renderers on the CADModel layer with non-zero bounds are used
                var modelLayerRenderers = new List<Renderer>();
                int cadModelLayer = LayerMask.NameToLayer("CADModel");
                foreach (Renderer rend in rends)
                {
                    if (rend.gameObject.layer == cadModelLayer && rend.bounds.size != Vector3.zero)
                    {
                        modelLayerRenderers.Add(rend);
                    }
                }
                rends = modelLayerRenderers.ToArray();

                int rendsLength = rends.Length;
                for (int i = 0; i < rendsLength; i++)
                {
                    if (i == 0)
                    {
                        combinedBounds = new Bounds(rends[i].bounds.center, rends[i].bounds.size);
                    }
                    else
                    {
                        combinedBounds.Encapsulate(rends[i].bounds);
                    }
                }
            }
            // Only the size is divided by the X of the lossy scale, turning world size into
            // unscaled size on the basis of uniform scale; for example, size 5 at lossy scale 0.5
            // becomes 10. The centre stays in world space.
            combinedBounds.size /= transform.lossyScale.x;
            // A zero-size result keeps the previous bounds, but BoundsRecalculated is set either
            // way.
            if (combinedBounds.size.sqrMagnitude != 0)
            {
                MeshBounds = combinedBounds;
                RendererBounds = combinedBounds;
            }

            BoundsRecalculated = true;
        }
        /// <summary>
        /// Only records the flag; nothing is hidden here. The recursive case uses
        /// GetComponentsInChildren, which includes this object, so this part and every part below
        /// it take the same value.
        /// </summary>
        public void SetHiddenState(bool isHidden, bool recursively)
        {
            IsHidden = isHidden;

            if (recursively)
            {
                foreach (var subModel in GetComponentsInChildren<MeshNodeViewModel>())
                {
                    subModel.SetHiddenState(isHidden, false);
                }
            }
        }

        /// <summary>
        /// Picks a sampled vertex close to the main camera as the label anchor and stores it in
        /// world space; without CADModel-layer meshes, the part's own position is used.
        /// </summary>
        public void GetLabelPoint()
        {
            MeshFilter[] meshes = gameObject.GetComponentsInChildrenOnLayer<MeshFilter>("CADModel");
            if (meshes.Length == 0)
            {
                _vertexPoint = transform.position;
                return;
            }

            Transform closestObjTransform = transform;
            float closestSqrDistance = Mathf.Infinity;
            Vector3 localVertexPos = Vector3.zero;
            foreach (MeshFilter meshFilter in meshes)
            {
                Mesh mesh = meshFilter.mesh;
                // The camera is moved into each mesh's local space so that its vertices can be
                // compared without transforming each one.
                Vector3 camPos = meshFilter.transform.InverseTransformPoint(Camera.main.transform.position);
                // About ten vertices per mesh are checked. For example, 1003 vertices give step
                // 100 and samples at 0, 100 … 1000, while meshes with fewer than 15 vertices get
                // step 1 and every vertex is checked.
                int step = Mathf.Max(1, Mathf.RoundToInt(mesh.vertexCount / 10.0f));
                for (int i = 0; i < mesh.vertexCount; i += step)
                {
                    Vector3 v = mesh.vertices[i];
                    Vector3 vDiff = camPos - v;
                    float vertexDistance = vDiff.sqrMagnitude;
                    if (vertexDistance < closestSqrDistance)
                    {
                        closestSqrDistance = vertexDistance;
                        localVertexPos = v;
                        closestObjTransform = meshFilter.transform;
                    }
                }
            }

            _vertexPoint = closestObjTransform.TransformPoint(localVertexPos);
        }
        /// <summary>
        /// Only the first assignment is kept; later calls log an error and leave the assembly
        /// unchanged.
        /// </summary>
        public void SetAssembly(CADAssembly assembly)
        {
            if (Assembly == null)
            {
                Assembly = assembly;
            }
            else
            {
                Debug.LogError("Did you mean to do this?");
            }
        }
        public void SetNodeRef(int[] nodeRef)
        {
            _nodeRef = nodeRef;
        }
        /// <summary>
        /// Counts the steps up to top and caches the result, so a direct child of top is level 1
        /// and a grandchild level 2. top must be an ancestor of this transform, and once cached the
        /// value is returned even for a different top.
        /// </summary>
        public int GetLevel(Transform top)
        {
            if (_treeLevel == -1)
            {
                bool found = false;
                Transform current = transform;
                int count = 1;
                while (!found)
                {
                    if (current.parent == top)
                    {
                        _treeLevel = count;
                        found = true;
                    }
                    else
                    {
                        current = current.parent;
                    }
                    count++;
                }
            }
            return _treeLevel;
        }
        public void SetAssemblyNode(CADNode node)
        {
            _node = node;
        }
        public void OnGazeEnter(IGazeRay a)
        {
            ApplicationManager.Instance.ModelGazeEnter(this);
        }
        public void OnGazeExit(IGazeRay a)
        {
            ApplicationManager.Instance.ModelGazeExit();
        }
        public string GetName()
        {
            return name;
        }
        public void OnSelect(IGazeRay a = null)
        {
            // Only parts that have child transforms report a tap.
            if (transform.childCount > 0)
            {
                ApplicationManager.Instance.ModelTap(this);
            }
        }
        /// <summary>
        /// Runs for about half a second, because progress is elapsed time × 2. At 0.25 s the
        /// container is halfway along a Slerp from the start scale to the target; at progress 1 or
        /// more the exact target is set and the loop ends. The loop also stops if the container is
        /// gone.
        /// </summary>
        private IEnumerator AnimateScale()
        {
            _scaleTime = Time.time;
            while (true)
            {
                yield return null;
                _scaleProgress = (Time.time - _scaleTime) * 2;
                if (_scaleProgress >= 1)
                {
                    _parent.localScale = _targetScale;
                    break;
                }
                else if (_parent == null)
                {
                    break;
                }
                else
                {
                    _parent.localScale = Vector3.Slerp(_startScale, _targetScale, _scaleProgress);
                }
            }
        }
    }
}
