/*
 * Represents a double-precision 3D offset that can be read from a native handle, built in managed
 * code, or sent back as a new native object. The default constructor gives the zero offset. The
 * components are public and settable, so CreatePointer sends whatever values they hold at the time
 * of the call.
 */
using System.Runtime.InteropServices;
using System;

namespace Caldedor.Data
{
    public class Translation
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Translation_x(IntPtr translation);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Translation_y(IntPtr translation);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Translation_z(IntPtr translation);

        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Translation_create(double x, double y, double z);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern void Translation_release(IntPtr translation);

        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }

        public Translation()
        {
            x = 0;
            y = 0;
            z = 0;
        }

        public Translation(double coordX, double coordY, double coordZ)
        {
            x = coordX;
            y = coordY;
            z = coordZ;
        }

        public Translation(IntPtr translation)
        {
            x = Translation_x(translation);
            y = Translation_y(translation);
            z = Translation_z(translation);
        }

        /// <summary>
        /// Each call allocates a separate native translation, which the caller releases with
        /// ReleasePointer; Pose.CreatePointer does this right after passing it to the pose.
        /// </summary>
        public IntPtr CreatePointer()
        {
            return Translation_create(x, y, z);
        }

        public static void ReleasePointer(IntPtr translation)
        {
            Translation_release(translation);
        }
    }
}
