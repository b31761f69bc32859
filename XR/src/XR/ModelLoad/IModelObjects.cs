using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>Meshes and materials built by ModelBuilder, as AssemblyBuilder places them</summary>
    internal interface IModelObjects
    {
        /// <summary>Mesh of the named object of a model</summary>
        Mesh GetMesh(string objectName, string meshName);

        /// <summary>Named material, or the fallback material when it was not built</summary>
        Material GetMaterial(string materialName);

        /// <summary>Number of triangles built</summary>
        int Triangles { get; }

        /// <summary>Destroy the built meshes and materials</summary>
        void Clear();
    }
}
