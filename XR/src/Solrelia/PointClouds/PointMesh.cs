/*
 * Renders one chunk of a point cloud: OnInstantiate builds a point mesh from a PointMeshData,
 * assigns the material, and reports the renderer's bounds so the manager's overall bounds grow.
 */
using UnityEngine;

namespace Solrelia.PointClouds
{
    public class PointMesh : MonoBehaviour
    {
        [SerializeField] private MeshFilter _meshFilter = null;
        [SerializeField] private MeshRenderer _meshRenderer = null;

        private PointMeshData _pointMeshData;
        private int _index;
        private Mesh _mesh;

        public void OnInstantiate(int index, PointMeshData pointMeshData, Material material)
        {
            _index = index;
            _pointMeshData = pointMeshData;

            CreateMeshFilter();
            _meshRenderer.material = material;
        }

        private void OnDestroy()
        {
            if (_mesh != null)
            {
                // Meshes created in code are not freed with the GameObject, so the mesh this
                // component built is destroyed here.
                Destroy(_mesh);
            }
        }

        private void CreateMeshFilter()
        {
            Mesh mesh = new Mesh();
            mesh.SetVertices(_pointMeshData.Vertices);
            // With MeshTopology.Points each index draws one point at that vertex, so every index
            // must be smaller than the vertex count.
            mesh.SetIndices(_pointMeshData.Indices.ToArray(), MeshTopology.Points, 0);
            mesh.SetColors(_pointMeshData.Colours);
            
            _meshFilter.sharedMesh = mesh;
            _mesh = mesh;

            PointCloudManager.Instance.EncapsulateNewMeshInBounds(_meshRenderer.bounds);
        }
    }
}
