/*
 * Finishes setting up a loaded CAD assembly and names its mesh nodes by their path in the
 * hierarchy. CreateInstanceNames walks the hierarchy depth first, building a colon-separated path
 * from the root name down and giving it to every node that has a MeshNodeViewModel.
 * CompleteAssemblyCreation hands the root to the assembly to attach its behaviours, then counts
 * triangles and attaches a ModelTriangleDefinitionTracker holding the totals.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.CADLoad;
using XR.External;
using XR.General;
using XR.Utility;

namespace Tallafen.ProductionLayout
{
    public static class ComponentLoadManager
    {
        public static void CreateInstanceNames(string rootName, Transform rootChild)
        {
            // The colon added here starts every path, so root name "Cell" with child "Arm" gives
            // "Cell:Arm:".
            CreateInstanceNamesRecursively(rootName + ":", rootChild);
        }

        public static void CompleteAssemblyCreation(CADAssembly assembly, GameObject root, int instanceId, CADFile assemblyCAD)
        {
            assembly.AssignMonobehaviours(root, assemblyCAD, instanceId);
            TrackTriangles(root);
        }

        /// <summary>
        /// Counts the loaded model into the scene's triangle totals while it is in use: each mesh
        /// once as defined, and once per mesh filter drawing it as instanced.
        /// </summary>
        private static void TrackTriangles(GameObject root)
        {
            var definedMeshes = new System.Collections.Generic.HashSet<Mesh>();
            int defined = 0;
            int instanced = 0;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                int triangles = filter.sharedMesh.triangles.Length / 3;
                instanced += triangles;
                // HashSet.Add returns false for a mesh already seen, so a 100-triangle mesh drawn
                // by three filters adds 300 to instanced but 100 to defined.
                if (definedMeshes.Add(filter.sharedMesh))
                {
                    defined += triangles;
                }
            }
            root.AddComponent<ModelTriangleDefinitionTracker>().Initialize(defined, instanced);
        }

        private static void CreateInstanceNamesRecursively(string parentName, Transform node)
        {
            // Every path ends with a colon, so a grandchild reads root:child:grandchild:; nodes
            // without the view model still pass their path down to their children.
            string curNodePath = parentName + node.name + ":";

            MeshNodeViewModel mnvm = node.GetComponent<MeshNodeViewModel>();

            if (mnvm != null)
            {
                mnvm.SetInstanceName(curNodePath);
            }

            foreach (Transform child in node)
            {
                CreateInstanceNamesRecursively(curNodePath, child);
            }

        }
    }

}
