// Stand-in for the Unity engine's UnityEngine.AI: navmesh data is registered and updated as state; no navmesh is baked, so its triangulation is empty.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, Sphere = 3, Capsule = 4, ModifierBox = 5 }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public int area { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public float agentRadius { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
    }

    public sealed class NavMeshData : Object { }

    public struct NavMeshDataInstance
    {
        internal NavMeshData data;
        public bool valid => data != null && NavMesh.s_loaded.Contains(data);
        public void Remove() { if (data != null) NavMesh.s_loaded.Remove(data); }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
        public int[] areas;
    }

    public static class NavMesh
    {
        internal static readonly List<NavMeshData> s_loaded = new List<NavMeshData>();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData != null && !s_loaded.Contains(navMeshData)) s_loaded.Add(navMeshData);
            return new NavMeshDataInstance { data = navMeshData };
        }

        /// <summary>The default agent (type 0) with the engine's default values.</summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings
        {
            agentRadius = 0.5f, agentSlope = 45f, agentClimb = 0.75f, minRegionArea = 2f, tileSize = 256
        };

        /// <summary>No navmesh is baked by the stand-in, so there are no triangles.</summary>
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0], areas = new int[0] };
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// This stub ignores every argument and builds nothing. It returns an operation that is
        /// already complete, so the data never changes. Unity instead updates the given NavMeshData
        /// asynchronously from the sources within the bounds.
        /// </summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
