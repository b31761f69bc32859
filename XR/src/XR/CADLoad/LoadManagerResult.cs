using UnityEngine;

namespace XR.CADLoad
{
    /// <summary>
    /// Outcome of a model load: on success the container holding the built model, its centred
    /// root node, the assembly of its nodes, unit scale and diameter; on failure the error.
    /// </summary>
    public class LoadManagerResult
    {
        public bool IsError { get; }
        public string Error { get; }

        /// <summary>Object created for the load, parent of the root node</summary>
        public Transform ModelContainer { get; }

        /// <summary>Root node, placed so the model's centre is at the container's origin</summary>
        public Transform CentredRoot { get; }

        public CADAssembly Assembly { get; }

        /// <summary>Model units in metres, e.g. 0.001 for a model in millimetres</summary>
        public float UnitScale { get; }

        /// <summary>Length of the diagonal of the model's bounds</summary>
        public float Diameter { get; }

        public LoadManagerResult(Transform modelContainer, Transform centredRoot, CADAssembly assembly, float unitScale, float diameter)
        {
            ModelContainer = modelContainer;
            CentredRoot = centredRoot;
            Assembly = assembly;
            UnitScale = unitScale;
            Diameter = diameter;
            Error = string.Empty;
        }

        public LoadManagerResult(string error)
        {
            IsError = true;
            Error = error;
        }
    }
}
