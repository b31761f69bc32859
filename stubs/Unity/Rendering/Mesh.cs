// Stand-in for the Unity engine: Mesh as vertex arrays and submeshes with real bounds and normals.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Color[] _colors = new Color[0];
        readonly Vector4[][] _uvs = new Vector4[8][];
        readonly List<int[]> _indices = new List<int[]> { new int[0] };
        readonly List<MeshTopology> _topologies = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { }

        internal override Object CloneAsset() => Copy();

        /// <summary>A deep copy (what MeshFilter.mesh and Instantiate give).</summary>
        internal Mesh Copy()
        {
            var m = new Mesh { name = name, indexFormat = indexFormat, bounds = bounds };
            m._vertices = _vertices; m._normals = _normals; m._tangents = _tangents; m._colors = _colors;
            for (int i = 0; i < _uvs.Length; i++) m._uvs[i] = _uvs[i];
            m._indices.Clear(); m._topologies.Clear();
            for (int i = 0; i < _indices.Count; i++) { m._indices.Add(_indices[i]); m._topologies.Add(_topologies[i]); }
            return m;
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        /// <summary>
        /// Accepts any array here; Unity rejects a vertex array that is too short for the existing
        /// triangle indices.
        /// </summary>
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        /// <summary>
        /// This setter and the colour and tangent setters keep an array of any length here; Unity
        /// requires one entry per vertex.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = value == null ? new Color[0] : (Color[])value.Clone(); }

        public Color32[] colors32
        {
            get { var r = new Color32[_colors.Length]; for (int i = 0; i < r.Length; i++) r[i] = _colors[i]; return r; }
            set { _colors = new Color[value?.Length ?? 0]; for (int i = 0; i < _colors.Length; i++) _colors[i] = value[i]; }
        }

        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV2(3, value); }

        Vector2[] GetUV2(int channel)
        {
            Vector4[] src = _uvs[channel];
            if (src == null) return new Vector2[0];
            var r = new Vector2[src.Length];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(src[i].x, src[i].y);
            return r;
        }

        void SetUV2(int channel, IList<Vector2> value)
        {
            if (value == null) { _uvs[channel] = null; return; }
            var r = new Vector4[value.Count];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector4(value[i].x, value[i].y, 0, 0);
            _uvs[channel] = r;
        }

        public int subMeshCount
        {
            get => _indices.Count;
            set
            {
                while (_indices.Count > Math.Max(value, 0)) { _indices.RemoveAt(_indices.Count - 1); _topologies.RemoveAt(_topologies.Count - 1); }
                while (_indices.Count < value) { _indices.Add(new int[0]); _topologies.Add(MeshTopology.Triangles); }
            }
        }

        /// <summary>The indices of every triangle submesh, in submesh order.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < _indices.Count; i++) if (_topologies[i] == MeshTopology.Triangles) all.AddRange(_indices[i]);
                return all.ToArray();
            }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored here; Unity keeps the vertex attribute layout only when it
        /// is true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _colors = new Color[0];
            for (int i = 0; i < _uvs.Length; i++) _uvs[i] = null;
            subMeshCount = 1;
            _indices[0] = new int[0];
            _topologies[0] = MeshTopology.Triangles;
            bounds = new Bounds();
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices?.ToArray() ?? new Vector3[0];
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals?.ToArray() ?? new Vector3[0];
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetColors(List<Color> inColors) => _colors = inColors?.ToArray() ?? new Color[0];
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV2(channel, uvs);
        public void SetUVs(int channel, Vector2[] uvs) => SetUV2(channel, uvs);

        public void SetUVs(int channel, List<Vector3> uvs)
        {
            var r = new Vector4[uvs?.Count ?? 0];
            for (int i = 0; i < r.Length; i++) r[i] = uvs[i];
            _uvs[channel] = uvs == null ? null : r;
        }

        public void SetUVs(int channel, List<Vector4> uvs) => _uvs[channel] = uvs?.ToArray();

        void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= _indices.Count)
                throw new IndexOutOfRangeException($"Failed setting indices. Submesh index ({submesh}) is out of bounds.");
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // Grows subMeshCount to fit here, unlike Unity, which requires the submesh to exist
            // already; a negative index still throws. No index is checked against vertexCount
            // here, while Unity rejects indices outside the vertex array.
            if (submesh >= _indices.Count) subMeshCount = submesh + 1;
            CheckSubMesh(submesh);
            var copy = new int[indices?.Length ?? 0];
            for (int i = 0; i < copy.Length; i++) copy[i] = indices[i] + baseVertex;
            _indices[submesh] = copy;
            _topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public MeshTopology GetTopology(int submesh) { CheckSubMesh(submesh); return _topologies[submesh]; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted vertex normals from the triangle submeshes.</summary>
        public void RecalculateNormals()
        {
            var result = new Vector3[_vertices.Length];
            for (int s = 0; s < _indices.Count; s++)
            {
                if (_topologies[s] != MeshTopology.Triangles) continue;
                int[] t = _indices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                    result[t[i]] += n; result[t[i + 1]] += n; result[t[i + 2]] += n;
                }
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            _normals = result;
        }
    }
}
