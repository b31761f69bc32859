/*
 * Reads a box given by center, rotation and scale from a native handle. The float variant stores
 * center and scale as Position (float), while the double variant uses Translation (double). Both
 * variants store the rotation as a double-precision Quaternion.
 */
using System.Runtime.InteropServices;
using System;

namespace Caldedor.Data
{
    /// <summary>
    /// Scale is held in a Position, so it is a three-component vector of per-axis sizes as reported
    /// natively, not a location.
    /// </summary>
    public class OrientedBoundingBox
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Oriented_bounding_box_center(IntPtr orientedBoundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Oriented_bounding_box_rotation(IntPtr orientedBoundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Oriented_bounding_box_scale(IntPtr orientedBoundingBox);

        public Position center {  get; private set; }
        public Quaternion rotation { get; private set; }
        public Position scale { get; private set; }

        /// <summary>
        /// Each getter returns a sub-handle that is read once to build a managed copy. No handle is
        /// kept, so the finished object makes no further native calls.
        /// </summary>
        public OrientedBoundingBox(IntPtr orientedBoundingBox)
        {
            center = new Position(Oriented_bounding_box_center(orientedBoundingBox));
            rotation = new Quaternion(Oriented_bounding_box_rotation(orientedBoundingBox));
            scale = new Position(Oriented_bounding_box_scale(orientedBoundingBox));
        }
    }

    public class OrientedBoundingBoxDouble
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Oriented_bounding_box_double_center(IntPtr orientedBoundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Oriented_bounding_box_double_rotation(IntPtr orientedBoundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Oriented_bounding_box_double_scale(IntPtr orientedBoundingBox);

        public Translation center { get; private set; }
        public Quaternion rotation { get; private set; }
        public Translation scale { get; private set; }

        /// <summary>
        /// Same sequence as the float variant, but center and scale are read as doubles through
        /// Translation.
        /// </summary>
        public OrientedBoundingBoxDouble(IntPtr orientedBoundingBox)
        {
            center = new Translation(Oriented_bounding_box_double_center(orientedBoundingBox));
            rotation = new Quaternion(Oriented_bounding_box_double_rotation(orientedBoundingBox));
            scale = new Translation(Oriented_bounding_box_double_scale(orientedBoundingBox));
        }
    }
}
