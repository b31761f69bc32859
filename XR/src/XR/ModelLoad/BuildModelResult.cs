using System.Collections.Generic;
using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>Internal result class for build model functionality</summary>
    internal class BuildModelResult : IModelObjects
    {
        /// <summary>
        /// Meshes are keyed first by object name, then by mesh name. The constructor keeps
        /// references to the caller's dictionaries, not copies, and Clear empties those same
        /// dictionaries.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Dictionary<string, Mesh>> _detailMeshes;
        private readonly IReadOnlyDictionary<string, Material> _detailMaterials;
        private readonly Material _fallbackMaterial;
        private readonly int _triangleCount;

        /// <summary>Constructor taking a set of results for build thread</summary>
        /// <param name="meshes">Dictionary of meshes</param>
        /// <param name="materials">Dictionary of materials</param>
        /// <param name="fallbackMaterial">Fallback material</param>
        /// <param name="triangleCount">triangle count</param>
        public BuildModelResult(
            Dictionary<string, Dictionary<string, Mesh>> meshes,
            Dictionary<string, Material> materials,
            Material fallbackMaterial,
            int triangleCount)
        {
            _detailMeshes = meshes;
            _detailMaterials = materials;
            _fallbackMaterial = fallbackMaterial;
            _triangleCount = triangleCount;
        }

        /// <summary>Gets a mesh from object and mesh name</summary>
        /// <param name="objectName">Object name</param>
        /// <param name="meshName">Mesh name</param>
        /// <returns>Mesh if found</returns>
        public Mesh GetMesh(string objectName, string meshName)
        {
            // Throws KeyNotFoundException if either name is missing, unlike GetMaterial, which
            // falls back.
            return _detailMeshes[objectName][meshName];
        }

        /// <summary>Gets a named material using its name</summary>
        /// <param name="materialName">Name of material to retrieve</param>
        /// <returns>Instance of material</returns>
        public Material GetMaterial(string materialName)
        {
            // An unknown material name returns the fallback material, so this gives null only when
            // the fallback is null.
            if (!_detailMaterials.TryGetValue(materialName, out Material value))
            {
                return _fallbackMaterial;
            }
            return value;
        }

        public int Triangles => _triangleCount;

        /// <summary>Clear all resources required for read operation</summary>
        public void Clear()
        {
            // destroy meshes
            foreach (Dictionary<string, Mesh> meshDictionary in
                     _detailMeshes.Values)
            {
                foreach (Mesh instancedMesh in meshDictionary.Values)
                {
                    // Unity objects already destroyed compare equal to null, so they are skipped.
                    if (instancedMesh != null)
                    {
                        try
                        {
                            // Exceptions are swallowed so one failing mesh does not stop the rest
                            // from being released.
                            instancedMesh.Clear(false);
                            Object.Destroy(instancedMesh);
                        }
                        catch
                        {
                        }
                    }
                }

                // Emptying the inner tables stops GetMesh from returning destroyed meshes; the
                // outer keys remain.
                meshDictionary.Clear();
            }

            // destroy materials
            foreach (Material material in _detailMaterials.Values)
            {
                // The fallback material is not in this table and is not destroyed here.
                if (material != null)
                {
                    try
                    {
                        Object.Destroy(material);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
