using System.Collections.Generic;

namespace XR.ModelLoad
{
    /// <summary>Geometry and materials of a model file, as the builders read them</summary>
    internal interface IObjectDetailManager
    {
        /// <summary>Number of models (objects with geometry)</summary>
        int TotalModels { get; }

        /// <summary>Number of mesh objects over all models</summary>
        int TotalMeshes { get; }

        /// <summary>Number of material definitions</summary>
        int TotalMaterials { get; }

        IEnumerable<string> ModelNames { get; }

        IEnumerable<string> MaterialNames { get; }

        bool HasModel(string name);

        /// <summary>Named model, null if none</summary>
        ModelData GetModel(string name);

        /// <summary>Named material definition, null if none</summary>
        MaterialDefinition MaterialDefinition(string name);

        void Clear();
    }
}
