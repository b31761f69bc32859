/*
 * Owns the Unity mesh, renderer material and collider for one mesh part and applies processed
 * vertex data to them on the main thread. SetMeshPartType must run first, because it creates the
 * 32-bit-indexed mesh. SetMaterial must run before UpdateMeshPartVisuals, which writes to the
 * stored material. Scan parts rebuild the mesh on each update and give the collider its own copy
 * of the mesh. Model parts let the collider share the render mesh. ClearMeshData destroys these
 * meshes and resets the handler so it can be initialised again.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace DalriRa
{
    public class MeshPartHandler : MonoBehaviour
    {
        [SerializeField] private MeshFilter _meshFilter = null;
        [SerializeField] private MeshRenderer _meshRenderer = null;
        [SerializeField] private MeshCollider _meshCollider = null;

        private Mesh _mesh = null;
        private Material _material = null;

        private bool _colliderGenerated = false;
        private bool _isScan = false;

        /// <summary>
        /// Guards mesh creation; ClearMeshData resets it so the next SetMeshPartType builds a fresh
        /// mesh.
        /// </summary>
        private bool _initialised = false;

        #region Public methods
        public void SetMeshPartType(int layer, bool isScan)
        {
            Initialise();

            _isScan = isScan;
            gameObject.layer = layer;
        }

        public void SetMaterial(Material material)
        {
            _meshRenderer.material = material;
            _material = material;
            // Passes this part's world position to the shader through the material instance the
            // renderer now uses.
            material.SetVector("_CaldedorPos", transform.position);
        }

        public void ClearMeshData()
        {
            Destroy(_mesh);
            _mesh = null;
            _meshFilter.mesh = null;

            // For scans the collider holds its own copy of the mesh, which must be destroyed
            // separately.
            if (_meshCollider.sharedMesh != null)
            {
                Destroy(_meshCollider.sharedMesh);
            }

            _meshCollider.sharedMesh = null;
            _colliderGenerated = false;
            // Marks the handler uninitialised, so the mesh is recreated on the next
            // SetMeshPartType.
            _initialised = false;
        }

        public void UpdateMeshPartVisuals(ref MeshPartProcessor.ProcessedMeshPart processedMeshPart)
        {
            // Scan updates can change vertex and index counts, so the old data is cleared before
            // the new arrays are set.
            if (_isScan)
            {
                _mesh.Clear();
            }

            _mesh.SetVertices(processedMeshPart.Vertices);
            _mesh.SetIndices(processedMeshPart.Indices, processedMeshPart.MeshTopology, 0);

            if (processedMeshPart.RecalculateNormals)
            {
                _mesh.RecalculateNormals();
            }
            else
            {
                _mesh.SetNormals(processedMeshPart.Normals);
            }

            // The collider is built from the first update only. A scan gets a copy, so later Clear
            // calls on the render mesh leave the collider intact. A model shares the render mesh
            // itself.
            if (!_colliderGenerated)
            {
                if (_isScan)
                {
                    _meshCollider.sharedMesh = Instantiate(_mesh);
                }
                else
                {
                    _meshCollider.sharedMesh = _mesh;
                }
                _colliderGenerated = true;
            }

            if (processedMeshPart.HasColours)
            {
                _mesh.SetColors(processedMeshPart.Colours);
            }

            // UniqueColour is repacked component by component into a Vector4 and set on the
            // material as the "_UniqueColor" property.
            Vector4 uniqueColour = new Vector4(processedMeshPart.UniqueColour.r, processedMeshPart.UniqueColour.g, processedMeshPart.UniqueColour.b, processedMeshPart.UniqueColour.a);
            _material.SetColor("_UniqueColor", uniqueColour);
        }

        public void DestroyMeshPartHandler()
        {
            ClearMeshData();

            Destroy(gameObject);
        }
        #endregion

        #region Private methods
        private void Initialise()
        {
            if (!_initialised)
            {
                _mesh = new Mesh();
                // 32-bit indices allow parts with more than 65535 vertices.
                _mesh.indexFormat = IndexFormat.UInt32;
                _meshFilter.mesh = _mesh;
                _initialised = true;
            }
        }

        private void OnDestroy()
        {
            // Also runs when the GameObject is destroyed by other means, so mesh assets are
            // released either way.
            ClearMeshData();
        }
        #endregion
    }
}
