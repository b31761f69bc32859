using System;
using System.Runtime.InteropServices;
using Caldedor.Utils;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    public partial class Mesh
    {
        /// <summary>
        /// A null pointer means the mesh has not been moved from its original pose.
        /// </summary>
        private static Option<Pose> readCurrentPose(IntPtr pose)
        {
            if (pose == IntPtr.Zero)
                return new Option<Pose>();

            return new Pose(pose);
        }

        private static Option<String> readString(IntPtr value)
        {
            if (value == IntPtr.Zero)
                return new Option<String>();

            return Marshal.PtrToStringAnsi(value);
        }
    }
}
