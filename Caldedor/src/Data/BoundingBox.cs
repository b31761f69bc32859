/*
 * Copies the six extents of an axis-aligned 3D box out of a native handle into managed properties,
 * with one class for float precision and one for double. Each constructor calls the six native
 * getters once and keeps only the results. It never stores the handle, so a finished object holds
 * plain numbers and makes no further native calls.
 */
using System.Runtime.InteropServices;
using System;

namespace Caldedor.Data
{
    public class BoundingBox
    {
        /// <summary>
        /// Each getter takes the same native box handle and returns one extent, so the six calls
        /// must all see the same live object.
        /// </summary>
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Bounding_box_x_min(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Bounding_box_y_min(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Bounding_box_z_min(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Bounding_box_x_max(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Bounding_box_y_max(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Bounding_box_z_max(IntPtr boundingBox);

        /// <summary>
        /// Setters are private, so the values can change only in the constructor; nothing checks
        /// that each minimum is at most its maximum.
        /// </summary>
        public float xMin { get; private set; }
        public float yMin { get; private set; }
        public float zMin { get; private set; }
        public float xMax { get; private set; }
        public float yMax { get; private set; }
        public float zMax { get; private set; }

        /// <summary>
        /// The handle must point to a live native box for the length of this constructor;
        /// IntPtr.Zero is not checked here and is passed straight to the native getters.
        /// </summary>
        public BoundingBox(IntPtr boundingBox)
        {
            xMin = Bounding_box_x_min(boundingBox);
            yMin = Bounding_box_y_min(boundingBox);
            zMin = Bounding_box_z_min(boundingBox);
            xMax = Bounding_box_x_max(boundingBox);
            yMax = Bounding_box_y_max(boundingBox);
            zMax = Bounding_box_z_max(boundingBox);
        }
    }

    /// <summary>
    /// Mirrors BoundingBox but reads through the double-precision entry points, so coordinates keep
    /// full double precision instead of being narrowed to float.
    /// </summary>
    public class BoundingBoxDouble
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Bounding_box_double_x_min(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Bounding_box_double_y_min(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Bounding_box_double_z_min(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Bounding_box_double_x_max(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Bounding_box_double_y_max(IntPtr boundingBox);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Bounding_box_double_z_max(IntPtr boundingBox);

        public double xMin { get; private set; }
        public double yMin { get; private set; }
        public double zMin { get; private set; }
        public double xMax { get; private set; }
        public double yMax { get; private set; }
        public double zMax { get; private set; }

        public BoundingBoxDouble(IntPtr boundingBox)
        {
            xMin = Bounding_box_double_x_min(boundingBox);
            yMin = Bounding_box_double_y_min(boundingBox);
            zMin = Bounding_box_double_z_min(boundingBox);
            xMax = Bounding_box_double_x_max(boundingBox);
            yMax = Bounding_box_double_y_max(boundingBox);
            zMax = Bounding_box_double_z_max(boundingBox);
        }
    }
}
