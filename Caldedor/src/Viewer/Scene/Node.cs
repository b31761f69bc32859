/*
 * Copies a native node's name and id into managed strings at construction; no native handle is
 * kept, so later changes on the native side are not seen.
 */
using System;
using System.Runtime.InteropServices;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    public class Node
    {

        // ----------------
        // NATIVE INTERFACE
        // ----------------

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Node_name(IntPtr node);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Node_id(IntPtr node);

        public string name { get; private set; }

        public string id { get; private set; }

        public Node(IntPtr node)
        {
            // A null native pointer gives a null string here, not an exception.
            this.name = Marshal.PtrToStringAnsi(Node_name(node));
            this.id = Marshal.PtrToStringAnsi(Node_id(node));
        }
    }
}
