using System;

namespace Caldedor.Viewer.Scene
{
    public partial class MeshPart
    {
        // Read the material id: a null option leaves materialId null
        private void readMaterialId(IntPtr materialId)
        {
            if (materialId == IntPtr.Zero)
                this.materialId = null;
            else
                this.materialId = MeshPart.Mesh_part_material_id_value(materialId);
        }
    }
}
