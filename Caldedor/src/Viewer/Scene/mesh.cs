/*
 * Wraps a native mesh as a Node, reading all of its properties once in the constructor so later
 * reads touch only managed values.
 */
using System;
using System.Runtime.InteropServices;
using Caldedor.Utils;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    public partial class Mesh : Node
    {

        public UInt32 nbMeshParts { get; private set; }
        public Pose originalPose { get; private set; }
        /// <summary>
        /// The current pose and the two dates are optional: they go through readCurrentPose and
        /// readString to become Option values.
        /// </summary>
        public Option<Pose> currentPose { get; private set; }
        public Option<String> creationDate { get; private set; }
        public Option<String> modificationDate { get; private set; }
        public BoundingBox boundingBox { get; private set; }


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern UInt32 Mesh_nb_mesh_parts(IntPtr mesh);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_original_pose(IntPtr mesh);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_current_pose(IntPtr mesh);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_creation_date(IntPtr mesh);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_modification_date(IntPtr mesh);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Mesh_bounding_box(IntPtr mesh);


        /// <summary>
        /// The base Node constructor runs first with the same pointer, and the mesh pointer must
        /// stay valid until this constructor finishes. originalPose and boundingBox are wrapped
        /// directly, unlike the optional fields.
        /// </summary>
        public Mesh(IntPtr mesh) : base(mesh)
        {
            nbMeshParts = Mesh_nb_mesh_parts(mesh);
            originalPose = new Pose(Mesh_original_pose(mesh));
            currentPose = readCurrentPose(Mesh_current_pose(mesh));
            creationDate = readString(Mesh_creation_date(mesh));
            modificationDate = readString(Mesh_modification_date(mesh));
            boundingBox = new BoundingBox(Mesh_bounding_box(mesh));
        }

    }
}
