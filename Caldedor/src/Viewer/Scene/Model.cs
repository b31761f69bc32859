using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    /// <summary>
    /// A model is a Mesh read by the base constructor first, plus its list of materials.
    /// </summary>
    public class Model : Mesh
    {

        // ------------------
        // NATIVE INTERFACE
        // ------------------

        // Get the list of materials
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Model_materials(IntPtr model);

        // Get the size of the material list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Model_materials_list_size(IntPtr materials);

        // Get the material at the given index
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Model_materials_list_at(IntPtr materials, uint index);

        /// <summary>
        /// Never null after construction; empty when the native list has no materials.
        /// </summary>
        public List<Material> materials { get; private set; }

        // Construct a model from a native model
        public Model(IntPtr model) : base(model)
        {
            // Read the materials
            this.materials = new List<Material>();
            // The materials handle is only valid for the size and element calls made in this
            // constructor.
            IntPtr modelMaterials = Model_materials(model);
            var size = Model_materials_list_size(modelMaterials);
            // Materials keep the native order, so an index into this list matches the native
            // material index.
            for (var i = 0u; i < size; i += 1)
            {
                this.materials.Add(new Material(Model_materials_list_at(modelMaterials, i)));
            }
        }
    }
}
