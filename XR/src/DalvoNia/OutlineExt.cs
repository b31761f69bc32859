using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using XR.Utility;

namespace DalvoNia
{
    /// <summary>
    /// Appends the per-instance mask and fill materials to child renderers on the outline layers.
    /// Writes averaged normals into UV channel 3 of their shared meshes for the outline width.
    /// </summary>
    [DisallowMultipleComponent]
    public class OutlineExt : MonoBehaviour
    {
        #region Private Fields

        [SerializeField]
        private OutlineMode outlineMode;

        [HeaderAttribute("Optional")]
        private Renderer[] renderers;

        [SerializeField]
        private Color outlineColor = Color.white;

        [SerializeField, Range(0f, 10f)]
        private float outlineWidth = 2f;

        // A HashSet should be faster than List.Contains. 
        // This set keeps track of any mesh that has been registered (have its normal data converted to outline data).
        private static HashSet<Mesh> registeredMeshes = new HashSet<Mesh>();

        [System.Serializable]
        private class ListVector3
        {
            public List<Vector3> data;
        }

        private Material outlineMaskMaterial;

        private Material outlineFillMaterial;

        private bool needsUpdate;

        private OutlineEffectManager _outlineManager;

        private System.Threading.CancellationTokenSource _cancellationSource;

        #endregion

        #region Public Properties

        /// <summary>
        /// These setters only raise needsUpdate. The materials change on the next Update.
        /// </summary>
        public OutlineMode OutlineMode
        {
            get
            {
                return outlineMode;
            }
            set
            {
                outlineMode = value;
                needsUpdate = true;
            }
        }

        public Color OutlineColor
        {
            get
            {
                return outlineColor;
            }
            set
            {
                outlineColor = value;
                needsUpdate = true;
            }
        }

        public float OutlineWidth
        {
            get
            {
                return outlineWidth;
            }
            set
            {
                outlineWidth = value;
                needsUpdate = true;
            }
        }

        #endregion

        /// <summary>
        /// Fetch renderers within children, handle rendererer setup on existing Outline instances
        /// </summary>
        public void UpdateRenderers()
        {
            // While disabled, OnDisable has already removed the materials and OnEnable will add
            // them for the new list, so both calls are skipped.
            if (enabled)
            {
                RemoveOutlineMaterials();
            }

            // Removal has to use the old list before it is replaced here, or stale materials stay
            // on the previous renderers.
            renderers = GetComponentsInChildren<Renderer>();

            if (enabled)
            {
                AddOutlineMaterials();
            }
        }

        #region Unity Methods

        private void Awake()
        {
            _outlineManager = OutlineEffectManager.Instance;

            _outlineManager.TrackNewOutline(this);

            _cancellationSource = new System.Threading.CancellationTokenSource();

            renderers = GetComponentsInChildren<Renderer>();

            // Per-instance copies keep color, width and ZTest changes from leaking between
            // outlines.
            outlineMaskMaterial = _outlineManager.GetMaskMaterialInstance();
            outlineFillMaterial = _outlineManager.GetFillMaterialInstance();
            
            outlineMaskMaterial.name = "OutlineMask (Instance)";
            outlineFillMaterial.name = "OutlineFill (Instance)";


            // async void returns at its first await. The rest runs later, possibly after OnEnable
            // has already added the materials.
            LoadSmoothNormals();

            // Makes the first Update push the serialized color, width and mode to the new
            // materials.
            needsUpdate = true;
        }

        void OnEnable()
        {
            AddOutlineMaterials();
        }
        
        void OnValidate()
        {
            needsUpdate = true;
        }

        void Update()
        {
            if (needsUpdate)
            {
                needsUpdate = false;

                UpdateMaterialProperties();
            }
        }

        void OnDisable()
        {
            RemoveOutlineMaterials();
        }

        void OnDestroy()
        {
            // Cancels LoadSmoothNormals
            _cancellationSource.Cancel();

            // Destory the materials
            Destroy(outlineMaskMaterial);
            Destroy(outlineFillMaterial);

            if ((_outlineManager != null) && (this != null)) {
                _outlineManager.OnOutlineEffectDestroyed(this);
            }
        }

        #endregion

        void EnsureLayerMaskSet()
        {
            // Computed once per instance and reused by the background normal pass.
            if (!_layerMaskSet)
            {
                // LayerMasks are not accessible from parallel threads, so cache the needed value.
                _layerMask = LayerMask.GetMask("CADModel", "Outlinable", "NodePhoto");

                _layerMaskSet = true;
            }
        }


        #region Private Methods

        /// <summary>
        /// Appends the two materials after the existing ones. Every call must be matched by one
        /// RemoveOutlineMaterials, or duplicates pile up.
        /// </summary>
        private void AddOutlineMaterials()
        {
            EnsureLayerMaskSet();

            foreach (Renderer renderer in renderers)
            {
                // Append Outline Materials
                if (_layerMask.ContainsLayer(renderer.gameObject.layer))
                {
                    var materials = renderer.sharedMaterials.ToList();
                    materials.Add(outlineMaskMaterial);
                    materials.Add(outlineFillMaterial);
                    renderer.materials = materials.ToArray();
                }
            }
        }

        private void RemoveOutlineMaterials()
        {
            EnsureLayerMaskSet();

            foreach (Renderer renderer in renderers)
            {
                // Remove Outline Materials
                if (_layerMask.ContainsLayer(renderer.gameObject.layer))
                {
                    var materials = renderer.sharedMaterials.ToList();
                    // List.Remove drops only the first match, so a doubled add leaves one copy
                    // behind.
                    materials.Remove(outlineMaskMaterial);
                    materials.Remove(outlineFillMaterial);
                    renderer.materials = materials.ToArray();
                 }
            }
        }

        /// <summary>
        /// Each shared mesh is processed at most once across all outlines, because registeredMeshes
        /// is static. Inactive children are included.
        /// </summary>
        private async void LoadSmoothNormals()
        {
            // To avoid crashing, do all Unity API function calls that need to be serialized seperately.
            EnsureLayerMaskSet();

            // Unity.Mesh
            //      - Extract needed data from Unity Mesh and save Vector3[]
            foreach (MeshFilter meshFilter in GetComponentsInChildren<MeshFilter>(true))
            {
                if (_cancellationSource.Token.IsCancellationRequested)
                {
                    // Stop loading the outline normal data
                    return;
                }

                // Filter based on game object layer
                if (_layerMask.ContainsLayer(meshFilter.gameObject.layer) && registeredMeshes.Add(meshFilter.sharedMesh))
                {
                    Mesh unityMesh = meshFilter.sharedMesh;

                    // Copied out on the main thread, since the Mesh API cannot be used inside
                    // Task.Run.
                    Vector3[] vertices = unityMesh.vertices;
                    Vector3[] normals = unityMesh.normals;

                    // Since we only need these two vector3 fields, create a task to convert their normals to smooth off the main thread.
                    List<Vector3> smoothNormalsList = await System.Threading.Tasks.Task.Run(() =>
                    {
                        // SmoothNormals returns null when cancelled. The check below keeps that
                        // null out of SetUVs.
                        return SmoothNormals(vertices, normals);
                    });

                    if (_cancellationSource.Token.IsCancellationRequested)
                    {
                        // Let a later outline on this mesh compute its normal data
                        registeredMeshes.Remove(unityMesh);
                        // Stop loading the outline normal data
                        return;
                    }

                    // Written to the shared mesh, so every renderer using this mesh sees the same
                    // UV3 data.
                    meshFilter.sharedMesh.SetUVs(3, smoothNormalsList);
                }
            }

            // register outline for skinned meshes        
            foreach (SkinnedMeshRenderer skinnedMeshRenderer in GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Not filtered by layer. Skinned meshes get a zero-filled UV3 of vertexCount
                // length in place of averaged normals.
                if (registeredMeshes.Add(skinnedMeshRenderer.sharedMesh))
                {
                    // skinned mesh can't have smoothed normals for the outline effect
                    skinnedMeshRenderer.sharedMesh.uv4 = new Vector2[skinnedMeshRenderer.sharedMesh.vertexCount];
                }
            }
        }

        /// <summary>
        /// Takes array of vertices and normals. Groups vertexes by Vector3 position. Outputs a collection of averaged normals per vertex position. 
        /// Gives back control every 15 operations.
        /// </summary>
        /// <param name="vertices"> Vector3 mesh vertex positions</param>
        /// <param name="normals"> Vector3 mesh vertex normal directions</param>
        /// <returns>List<Vector3> collection of averaged normal Vectors. </returns>
        private async System.Threading.Tasks.Task<List<Vector3>> SmoothNormals(Vector3[] vertices, Vector3[] normals)
        {
            // String together a LINQ query chain that groups the vertex points so we can get an average normal direction.
            IEnumerable<IGrouping<Vector3, KeyValuePair<Vector3, int>>> grouping =
                // Cast the vertex array into KeyValuePair array with (Vertex, index) pairs
                vertices.Select((vertex, index) => new KeyValuePair<Vector3, int>(vertex, index))
                // group the values by their positions in 3D space, as we need the normals to consider all normal directions by their vertex position
                .GroupBy(pair => pair.Key);

            // Starts as a copy so single-vertex groups keep their original normal.
            List<Vector3> smoothNormals = new List<Vector3>(normals);

            // Initialize different objects to avoid constant reallocation within loop.
            // Keep track of yields
            int opsCount = 0;
            // Allocate struct
            Vector3 smoothNormal = Vector3.zero;
            // Used to keep track of the indexes of vertices sharing the same position in 3d space
            List<int> vertexIndexList = null;

            foreach (var item in grouping)
            {
                if (_cancellationSource.Token.IsCancellationRequested)
                {
                    return null;
                }

                if (item.Count() <= 1)
                {
                    // Average normal is just the normal of that vertex
                    continue;
                }

                smoothNormal = Vector3.zero;
                vertexIndexList = new List<int>(item.Count());

                foreach (var pair in item)
                {
                    vertexIndexList.Add(pair.Value);
                    smoothNormal += normals[pair.Value];
                }

                // Opposite normals sum to zero, and Normalize then leaves a zero vector.
                smoothNormal.Normalize();

                foreach (int vertexPosition in vertexIndexList)
                {
                    smoothNormals[vertexPosition] = smoothNormal;
                }


                // Reset for reuse
                vertexIndexList.Clear();

                // Pre-increment with > 15 yields after every 16 multi-vertex groups. Groups
                // skipped above don't count.
                if (++opsCount > 15)
                {
                    await System.Threading.Tasks.Task.Delay(1);
                    opsCount = 0;
                }
            }

            // Return smoothed normals
            return smoothNormals;
        }
        #endregion

        #region Material Setters

        /// <summary>
        /// Mask ZTest Always lets the mask cover hidden parts too. LessEqual on the fill draws only
        /// visible edges; Greater draws only hidden ones.
        /// </summary>
        public void UpdateMaterialProperties()
        {
            // Color is applied in every mode. Width is set per mode, because SilhouetteOnly forces
            // it to zero.
            outlineFillMaterial.SetColor("_OutlineColor", outlineColor);

            switch (outlineMode)
            {
                case global::OutlineMode.OutlineAll:
                    outlineMaskMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
                    outlineFillMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
                    outlineFillMaterial.SetFloat("_OutlineWidth", outlineWidth);
                    break;

                case global::OutlineMode.OutlineVisible:
                    outlineMaskMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
                    outlineFillMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
                    outlineFillMaterial.SetFloat("_OutlineWidth", outlineWidth);
                    break;

                case global::OutlineMode.OutlineHidden:
                    outlineMaskMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
                    outlineFillMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Greater);
                    outlineFillMaterial.SetFloat("_OutlineWidth", outlineWidth);
                    break;

                case global::OutlineMode.OutlineAndSilhouette:
                    outlineMaskMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
                    outlineFillMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
                    outlineFillMaterial.SetFloat("_OutlineWidth", outlineWidth);
                    break;

                // In case of SilhouetteOnly, render only fill but set its width to zero
                case global::OutlineMode.SilhouetteOnly:
                    outlineMaskMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
                    outlineFillMaterial.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Greater);
                    outlineFillMaterial.SetFloat("_OutlineWidth", 0f);
                    break;

            }
        }
        #endregion

        #region Properies

        LayerMask _layerMask = default;

        bool _layerMaskSet = false;

        #endregion

    }
}
