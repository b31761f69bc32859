/*
 * Parses one mesh record from a binary model stream into Unity-ready arrays: vertices scaled by
 * the units factor, then optional normals, texture coordinates and colours, each as long as the
 * vertex array, then optional triangle indices. When faces are present but normals are not, the
 * normals are derived from the faces. A double-sided request then duplicates the vertex data and
 * adds reversed triangles, so the arrays handed out through the properties can be twice the stored
 * vertex count.
 */
using System;
using System.IO;
using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>
    /// One mesh object of a model: vertices with optional normals, texture coordinates and
    /// colours, and triangles as index triples. Without faces the vertices are a point cloud.
    /// </summary>
    internal class ModelObject
    {
        /// <summary>
        /// Bit flags read as one byte per record, and several may be set at once; e.g. a value of 5
        /// means normals and faces but no texture coordinates or colours.
        /// </summary>
        [Flags]
        private enum Properties
        {
            None = 0,
            HasNormals = 1,
            HasTextureCoords = 2,
            HasFaces = 4,
            HasVertexColours = 8
        }

        private readonly string _name;
        private readonly string _material;
        private readonly Vector3[] _vertices;
        private readonly Vector3[] _normals;
        private readonly Vector2[] _uvs;
        private readonly Color32[] _colours;
        private readonly int[] _faces;

        /// <summary>Read one object record</summary>
        /// <param name="reader">Reader positioned at the record</param>
        /// <param name="version">File version</param>
        /// <param name="isDoubleSided">Add a reversed copy of each face with flipped normals</param>
        /// <param name="units">Scale from file units to metres, applied to vertices</param>
        public ModelObject(BinaryReader reader, byte version, bool isDoubleSided, float units)
        {
            _name = reader.ReadText();
            _material = reader.ReadText();
            // The fields are read strictly in this order; the stream has no markers, so reading
            // any part out of order misaligns everything after it.
            Properties props = (Properties)reader.ReadByte();

            int vertexCount = reader.ReadInt32();
            _vertices = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                // Only positions are scaled, since the normals below are directions; e.g. with
                // units 0.001 a vertex (1000, 0, 0) becomes (1, 0, 0).
                _vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) * units;
            }

            if (props.HasFlag(Properties.HasNormals))
            {
                _normals = new Vector3[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    _normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
            }

            if (props.HasFlag(Properties.HasTextureCoords))
            {
                _uvs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    _uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                }
            }

            if (props.HasFlag(Properties.HasVertexColours))
            {
                _colours = new Color32[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    byte[] rgba = reader.ReadBytes(4);
                    // Each colour is four bytes in red, green, blue, alpha order.
                    _colours[i] = new Color32(rgba[0], rgba[1], rgba[2], rgba[3]);
                }
            }

            if (props.HasFlag(Properties.HasFaces))
            {
                // index count, a multiple of three
                int indexCount = reader.ReadInt32();
                _faces = new int[indexCount];
                for (int i = 0; i < indexCount; i++)
                {
                    _faces[i] = reader.ReadInt32();
                }

                // Normals are derived only when faces exist, so a point cloud without stored
                // normals leaves NormalsArray null.
                if (_normals == null)
                {
                    _normals = FaceNormals(_vertices, _faces);
                }

                // Runs after the normals are filled, because AddBackFaces flips every normal and
                // needs that array.
                if (isDoubleSided)
                {
                    AddBackFaces(ref _vertices, ref _normals, ref _uvs, ref _colours, ref _faces);
                }
            }
        }

        public string Name => _name;
        public string Material => _material;
        /// <summary>
        /// A record flagged with faces but with an index count of zero still reports no faces.
        /// </summary>
        public bool HasFaces => _faces != null && _faces.Length > 0;
        public int VertexCount => _vertices.Length;
        public Vector3[] VertexArray => _vertices;
        public Vector3[] NormalsArray => _normals;
        public Vector2[] TextureArray => _uvs;
        public Color32[] VertexColourArray => _colours;
        public int[] FaceArray => _faces;

        /// <summary>Vertex normals as the sum of the normals of the faces around each vertex</summary>
        private static Vector3[] FaceNormals(Vector3[] vertices, int[] faces)
        {
            Vector3[] normals = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < faces.Length; i += 3)
            {
                Vector3 a = vertices[faces[i]], b = vertices[faces[i + 1]], c = vertices[faces[i + 2]];
                // The cross product is left unnormalised, so its length is twice the triangle's
                // area and larger faces weigh more in the vertex sum; its direction follows the
                // winding a, b, c.
                Vector3 normal = Vector3.Cross(b - a, c - a);
                normals[faces[i]] += normal;
                normals[faces[i + 1]] += normal;
                normals[faces[i + 2]] += normal;
            }

            for (int i = 0; i < normals.Length; i++)
            {
                // A vertex used by no face keeps a zero sum, and normalized returns a zero vector
                // for it.
                normals[i] = normals[i].normalized;
            }
            return normals;
        }

        /// <summary>Append a copy of every vertex with its normal flipped, and each face reversed onto the copies</summary>
        private static void AddBackFaces(ref Vector3[] vertices, ref Vector3[] normals, ref Vector2[] uvs, ref Color32[] colours, ref int[] faces)
        {
            int count = vertices.Length;
            Vector3[] newVertices = new Vector3[count * 2];
            Vector3[] newNormals = new Vector3[count * 2];
            Array.Copy(vertices, newVertices, count);
            // The second half repeats the positions so that back faces carry their own flipped
            // normals instead of sharing vertices with the front faces.
            Array.Copy(vertices, 0, newVertices, count, count);
            for (int i = 0; i < count; i++)
            {
                newNormals[i] = normals[i];
                newNormals[count + i] = -normals[i];
            }

            if (uvs != null)
            {
                Vector2[] newUvs = new Vector2[count * 2];
                Array.Copy(uvs, newUvs, count);
                Array.Copy(uvs, 0, newUvs, count, count);
                uvs = newUvs;
            }

            if (colours != null)
            {
                Color32[] newColours = new Color32[count * 2];
                Array.Copy(colours, newColours, count);
                Array.Copy(colours, 0, newColours, count, count);
                colours = newColours;
            }

            int[] newFaces = new int[faces.Length * 2];
            Array.Copy(faces, newFaces, faces.Length);
            for (int i = 0; i + 2 < faces.Length; i += 3)
            {
                // Swapping the second and third index reverses the winding, so the copy faces the
                // other way; e.g. with 4 vertices, face (0, 1, 2) gains a copy (4, 6, 5).
                newFaces[faces.Length + i] = faces[i] + count;
                newFaces[faces.Length + i + 1] = faces[i + 2] + count;
                newFaces[faces.Length + i + 2] = faces[i + 1] + count;
            }

            vertices = newVertices;
            normals = newNormals;
            faces = newFaces;
        }
    }
}
