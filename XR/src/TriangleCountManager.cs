/*
 * Holds one shared pair of running triangle counts, total and instanced, that callers overwrite,
 * add to or subtract from through the static instance.
 */
using UnityEngine;

public class TriangleCountManager
{
    /// <summary>
    /// Created by the static initializer, so Instance is never null.
    /// </summary>
    private static TriangleCountManager _instance = new TriangleCountManager();
    public static TriangleCountManager Instance
    {
        get
        {
            return _instance;
        }
    }

    private int _trianglesTotal;
    private int _trianglesInstanced;
    public int TrianglesTotal { get { return _trianglesTotal; } }
    public int TrianglesInstanced { get { return _trianglesInstanced; } }

    public void SetTriangleValues(int triangles, int instancedTriangles)
    {
        _trianglesTotal = triangles;
        _trianglesInstanced = instancedTriangles;
    }

    public void AddTriangleValues(int triangles, int instancedTriangles)
    {
        _trianglesTotal += triangles;
        _trianglesInstanced += instancedTriangles;
    }

    /// <summary>
    /// Subtracts without clamping, so removing more than was added leaves a negative count.
    /// </summary>
    public void RemoveTriangleValues(int triangles, int instancedTriangles)
    {
        _trianglesTotal -= triangles;
        _trianglesInstanced -= instancedTriangles;
    }
}
