/*
 * Owns one native client session created from a URL. ReleasePointer frees it early, zeroes the
 * handle and disables the finalizer; without that call, the finalizer releases the handle during
 * garbage collection.
 */
using System.Runtime.InteropServices;

namespace Caldedor.Network
{
    public class ClientSession
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern System.IntPtr Client_session_create(string url);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern void Client_session_release(System.IntPtr client_session);

        public System.IntPtr pointer { get; private set; }

        public ClientSession(string url)
        {
            pointer = Client_session_create(url);
        }

        /// <summary>
        /// A second call passes IntPtr.Zero to the native release function, because the first call
        /// zeroed the handle.
        /// </summary>
        public void ReleasePointer()
        {
            Client_session_release(pointer);
            pointer = System.IntPtr.Zero;
            System.GC.SuppressFinalize(this);
        }

        ~ClientSession()
        {
            Client_session_release(pointer);
        }
    }
}
