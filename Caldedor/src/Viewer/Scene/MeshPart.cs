using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    public partial class MeshPart
    {
        // ------------------
        // NATIVE INTERFACE
        // ------------------

        // Get the mesh id of the mesh part
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_part_mesh_id(IntPtr meshPart);

        // Get the id geometry part of the mesh part
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Mesh_part_id(IntPtr meshPart);

        // Get the id color of the mesh part
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Mesh_part_color_id(IntPtr meshPart);

        // Get the lod of the mesh part
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern int Mesh_part_lod(IntPtr meshPart);

        // Get the vertex list of the mesh part
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_part_vertices(IntPtr meshPart);

        // Get the size of the vertex list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Mesh_part_vertices_list_size(IntPtr vertices);

        // Get the vertex at the given index
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_part_vertices_list_at(IntPtr vertices, uint index);

        // Get the primitive indices of the mesh part
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_part_primitive_indices(IntPtr meshPart);

        // Get the size of the primitive indices list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Mesh_part_primitive_indices_list_size(IntPtr primitiveIndices);

        // Get the index at the given position
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Mesh_part_primitive_indices_list_at(IntPtr primitiveIndices, uint index);

        // Get the primitive type of the mesh part
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Mesh_part_primitive_type(IntPtr meshPart);

        // Get the material id of the mesh part
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_part_material_id(IntPtr meshPart);

        // Get the id of the material id option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Mesh_part_material_id_value(IntPtr materialId);

        public string meshId { get; private set; }

        public uint id { get; private set; }

        public uint colorId { get; private set; }

        public int lod { get; private set; }

        public List<Vertex> vertices { get; private set; }

        public List<uint> primitiveIndices { get; private set; }

        public PrimitiveType primitiveType { get; private set; }
        
        public uint? materialId { get; private set; }

        // Construct a mesh part object from a native mesh part
        public MeshPart(IntPtr meshPart)
        {
            // The native call returns a C string pointer that is copied into a managed string
            // here; a null pointer yields a null meshId.
            this.meshId = Marshal.PtrToStringAnsi(MeshPart.Mesh_part_mesh_id(meshPart));

            // Read the id
            this.id = MeshPart.Mesh_part_id(meshPart);

            // Read the color id
            this.colorId = MeshPart.Mesh_part_color_id(meshPart);

            // Read the Lod
            this.lod = MeshPart.Mesh_part_lod(meshPart);

            // Read the vertices
            this.readVertices(meshPart);

            // Read the primitive indices
            this.readPrimitiveIndices(meshPart);

            // Read the primitive type
            this.primitiveType = (PrimitiveType)MeshPart.Mesh_part_primitive_type(meshPart);

            // Read the material id
            this.readMaterialId(MeshPart.Mesh_part_material_id(meshPart));
        }

        // Read the vertices
        private void readVertices(IntPtr meshPart)
        {
            // The vertex list handle is only used for the size and element calls below and is
            // never kept or released here.
            IntPtr meshPartVertices = MeshPart.Mesh_part_vertices(meshPart);
            uint size = MeshPart.Mesh_part_vertices_list_size(meshPartVertices);

            // The size is cast from uint to int for the capacity; a count above int.MaxValue would
            // give a negative capacity and throw.
            this.vertices = new List<Vertex>((int)size);

            // Elements are read in native order from 0 to size minus 1, so an empty native list
            // gives an empty, non-null list.
            for (var i = 0u; i < size; i += 1)
            {
                // Each Vertex is built from the element pointer at once, while the native list is
                // still alive.
                this.vertices.Add(new Vertex(MeshPart.Mesh_part_vertices_list_at(meshPartVertices, i)));
            }
        }

        // Read the primitive indices
        private void readPrimitiveIndices(IntPtr meshPart)
        {
            IntPtr meshPartPrimitivesIndices = MeshPart.Mesh_part_primitive_indices(meshPart);
            uint size = MeshPart.Mesh_part_primitive_indices_list_size(meshPartPrimitivesIndices);
            // Same uint to int capacity cast as for the vertices, so an oversized count throws
            // here.
            this.primitiveIndices = new List<uint>((int)size);

            for (var i = 0u; i < size; i += 1)
            {
                // Indices keep native order, so each group of entries keeps referring to vertices
                // by their position in the vertices list.
                this.primitiveIndices.Add(MeshPart.Mesh_part_primitive_indices_list_at(meshPartPrimitivesIndices, i));
            }
        }

        /// <summary>
        /// The values must match the integers returned by Mesh_part_primitive_type; any other value
        /// is still cast and gives an unnamed enum value.
        /// </summary>
        public enum PrimitiveType
        {
            Triangle = 0,
            Line = 1
        }
    }
}
