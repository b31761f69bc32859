/*
 * Represents a rotation quaternion with double components that can be read from a native handle or
 * built in managed code and sent back. w is the scalar part, which is why the default constructor
 * sets x, y and z to 0 and w to 1, the identity rotation. No constructor or setter normalizes the
 * components.
 */
using System.Runtime.InteropServices;
using System;

namespace Caldedor.Data
{
    public class Quaternion
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Quaternion_x(IntPtr quaternion);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Quaternion_y(IntPtr quaternion);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Quaternion_z(IntPtr quaternion);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern double Quaternion_w(IntPtr quaternion);

        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Quaternion_create(double x, double y, double z, double w);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern void Quaternion_release(IntPtr quaternion);

        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public double w { get; set; }

        public Quaternion()
        {
            x = 0;
            y = 0;
            z = 0;
            w = 1;
        }

        /// <summary>
        /// Stores the four components as given; a non-unit quaternion passes through unchanged to
        /// CreatePointer.
        /// </summary>
        public Quaternion(double coordX, double coordY, double coordZ, double coordW)
        {
            x = coordX;
            y = coordY;
            z = coordZ;
            w = coordW;
        }

        public Quaternion(IntPtr quaternion)
        {
            x = Quaternion_x(quaternion);
            y = Quaternion_y(quaternion);
            z = Quaternion_z(quaternion);
            w = Quaternion_w(quaternion);
        }

        /// <summary>
        /// Allocates a new native quaternion from the current values on every call; each returned
        /// pointer must be released exactly once with ReleasePointer.
        /// </summary>
        public IntPtr CreatePointer()
        {
            return Quaternion_create(x, y, z, w);
        }

        public static void ReleasePointer(IntPtr quaternion)
        {
            Quaternion_release(quaternion);
        }
    }
}
