/*
 * Copies a project's name and id from native ANSI strings into managed strings.
 * Marshal.PtrToStringAnsi copies the text, and returns null if a native getter yields IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;

namespace Caldedor.Viewer.Project
{
    public class Project
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Project_name(IntPtr project);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Project_id(IntPtr project);

        public string name { get; private set; }
        public string id { get; private set; }

        public Project(IntPtr project)
        {
            name = Marshal.PtrToStringAnsi(Project_name(project));
            id = Marshal.PtrToStringAnsi(Project_id(project));
        }
    }
}
