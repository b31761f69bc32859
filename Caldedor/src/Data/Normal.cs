/*
 * Copies the x, y and z components of a surface normal from a native handle into read-only floats;
 * nothing here normalizes the vector.
 */
using System.Runtime.InteropServices;
using System;

namespace Caldedor.Data
{
    public class Normal
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Normal_x(IntPtr normal);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Normal_y(IntPtr normal);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern float Normal_z(IntPtr normal);

        public float x { get; private set; }
        public float y { get; private set; }
        public float z { get; private set; }

        public Normal(IntPtr normal)
        {
            x = Normal_x(normal);
            y = Normal_y(normal);
            z = Normal_z(normal);
        }
    }
}
