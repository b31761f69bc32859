using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>Result struct returned by model source data builder</summary>
    public struct CreateModelResult
    {
        // we return a copy of the structure as there's no value in tracking model state from here
        public readonly bool hasCompletedSuccessfully;
        /// <summary>
        /// Empty on success, set by the success constructor.
        /// </summary>
        public readonly string errorMessage;
        public readonly Transform modelRoot;
        public readonly int trianglesDefined;
        public readonly int trianglesInstanced;
        public readonly float unitScale;
        public readonly float modelDiameter;
        public readonly IAssemblyDefinition assemblyDefinition;
        public readonly INodeBounds nodeBounds;

        /// <summary>Constructor for successful completion</summary>
        /// <param name="assyDefinition">Interface to assembly definition</param>
        public CreateModelResult(Transform root, int definedTriangles, int instancedTriangles,
                                 float modelScale, float diameter, IAssemblyDefinition assyDefinition,
                                 INodeBounds bounds)
        {
            modelRoot = root;
            trianglesDefined = definedTriangles;
            trianglesInstanced = instancedTriangles;
            unitScale = modelScale;
            modelDiameter = diameter;
            assemblyDefinition = assyDefinition;
            nodeBounds = bounds;
            // Only the success constructor sets this flag, so callers should check it before using
            // the other fields. A default-constructed value also reads false, but with a null
            // errorMessage.
            hasCompletedSuccessfully = true;
            errorMessage = string.Empty;
        }

        /// <summary>Constructor indicating error has occurred</summary>
        /// <param name="error">Error description if operation not successful</param>
        public CreateModelResult(string error)
        {
            // Every other field is zeroed or nulled, so a failed result carries no partial model.
            errorMessage = error;
            hasCompletedSuccessfully = false;
            modelRoot = null;
            trianglesDefined = 0;
            trianglesInstanced = 0;
            unitScale = 0.0f;
            modelDiameter = 0.0f;
            assemblyDefinition = null;
            nodeBounds = null;
        }
    }
}
