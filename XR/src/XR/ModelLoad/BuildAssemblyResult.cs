using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>Result struct for build model completion</summary>
    internal struct BuildAssemblyResult
    {
        /// <summary>
        /// Returned by value. trianglesInstanced counts a shared mesh once per instance that uses
        /// it, so it can exceed the number of triangles actually defined.
        /// </summary>
        public readonly Transform rootTransform;
        public readonly NodeBounds nodeBounds;
        public readonly int trianglesInstanced;
        public readonly float unitScale;
        public readonly float modelDiameter;

        /// <summary>Constructor building result from supplied data</summary>
        /// <param name="root">Root transform of model assembly</param>
        /// <param name="bounds">Node bounds structure for assembly</param>
        /// <param name="triangles">Number of instanced triangles (some are shared)</param>
        /// <param name="scale">Scale applied to model</param>
        /// <param name="diameter">Diameter of model</param>
        public BuildAssemblyResult(
            Transform root, NodeBounds bounds, int triangles, float scale, float diameter)
        {
            rootTransform = root;
            nodeBounds = bounds;
            trianglesInstanced = triangles;
            unitScale = scale;
            modelDiameter = diameter;
        }
    }
}
