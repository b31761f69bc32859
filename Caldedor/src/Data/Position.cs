/*
 * Copies a single-precision 3D point from a native handle into read-only x, y and z. Unlike
 * Translation, it has no way to create a native object from managed values.
 */
using System.Runtime.InteropServices;
using System;

namespace Caldedor.Data
{
    public class Position
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Position_x(IntPtr position);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Position_y(IntPtr position);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Position_z(IntPtr position);

        public float x { get; private set; }
        public float y { get; private set; }
        public float z { get; private set; }

        public Position(IntPtr position)
        {
            x = Position_x(position);
            y = Position_y(position);
            z = Position_z(position);
        }
    }
}
