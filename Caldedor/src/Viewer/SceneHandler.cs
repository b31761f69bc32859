/*
 * Wraps a native scene handler. The constructor registers three delegates as a native callback
 * table and creates the handler from that table and the client session's pointer. Opening a
 * workzone, moving the camera, hiding or showing nodes and replacing the visibility buffer are
 * forwarded to the handler. Mesh parts, errors and the workzone-opened signal come back through
 * the delegates and are passed to the caller's SceneCallbacks. Camera and visibility-buffer values
 * are built as short-lived native objects for each call and released as soon as the call returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using Caldedor.Data;
using Caldedor.Viewer.Scene;
using Caldedor.Network;

namespace Caldedor.Viewer
{
    public class SceneHandler
    {
        private IntPtr sceneHandlerPointer;
        private IntPtr sceneCallbacksPointer;

        /// <summary>
        /// Kept in fields so the marshaled function pointers stay valid while the native side holds
        /// them.
        /// </summary>
        private UpdateMeshPartCallback updateMeshPartCallback;
        private OnErrorCallback onErrorCallback;
        private OnWorkzoneOpenedCallback onWorkzoneOpenedCallback;


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Scene_callbacks_create(
            [MarshalAs(UnmanagedType.FunctionPtr)]
            UpdateMeshPartCallback updateMeshPartCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            OnErrorCallback onErrorCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)]
            OnWorkzoneOpenedCallback onWorkzoneOpenedCallback);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Scene_callbacks_release(IntPtr sceneCallbacks);


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Scene_handler_create(IntPtr sceneCallbacks, IntPtr clientSesssion);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Scene_handler_release(IntPtr sceneHandler);

        /// <summary>
        /// With CharSet.Ansi and LPStr, the ids reach native code as ANSI C strings.
        /// </summary>
        [DllImport("caldedor_sdk_c_api.dll", CharSet = CharSet.Ansi)]
        private static extern void Scene_handler_open_workzone(IntPtr sceneHandler,
            [MarshalAs(UnmanagedType.LPStr)] String projectId,
            [MarshalAs(UnmanagedType.LPStr)] String workzoneId);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Scene_handler_update_camera(IntPtr sceneHanlder, IntPtr camera);

        [DllImport("caldedor_sdk_c_api.dll", CharSet = CharSet.Ansi)]
        private static extern void Scene_handler_hide_node(IntPtr sceneHandler,
            [MarshalAs(UnmanagedType.LPStr)] String nodeId);

        [DllImport("caldedor_sdk_c_api.dll", CharSet = CharSet.Ansi)]
        private static extern void Scene_handler_show_node(IntPtr sceneHandler,
            [MarshalAs(UnmanagedType.LPStr)] String nodeId);

        [DllImport("caldedor_sdk_c_api.dll", CharSet = CharSet.Ansi)]
        private static extern void Scene_handler_update_visibility_buffer(IntPtr sceneHandler,
            IntPtr visibilityBuffer);


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr
            Visibility_buffer_create(UInt32 visibilityBufferSize);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr
            Visibility_buffer_set_element_at(IntPtr visibilityBuffer, UInt32 index, UInt32 value);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Visibility_buffer_release(IntPtr visibilityBuffer);


        /// <summary>
        /// Delegates are created before the callback table, and the table before the handler,
        /// because each creation step takes the previous result.
        /// </summary>
        public SceneHandler(SceneCallbacks sceneCallbacks, ref ClientSession clientSession)
        {
            updateMeshPartCallback = (meshPart) =>
            {
                // Each native mesh part is wrapped before it reaches
                // sceneCallbacks.updateMeshPart.
                MeshPart meshPartWrapped = new MeshPart(meshPart);
                sceneCallbacks.updateMeshPart(meshPartWrapped);
            };
            
            // The native error value is passed on (Error.Unknown when null) with its ANSI
            // description.
            onErrorCallback = (error, errorDescription) =>
                sceneCallbacks.onError(error == IntPtr.Zero ? Caldedor.Viewer.Error.Unknown : (Caldedor.Viewer.Error)Marshal.ReadInt32(error), Marshal.PtrToStringAnsi(errorDescription));

            // Takes no arguments: the native side only signals that the workzone opened.
            onWorkzoneOpenedCallback = () => sceneCallbacks.onWorkzoneOpened();

            sceneCallbacksPointer = Scene_callbacks_create(
                updateMeshPartCallback,
                onErrorCallback,
                onWorkzoneOpenedCallback);

            sceneHandlerPointer = Scene_handler_create(sceneCallbacksPointer, clientSession.pointer);
        }

        /// <summary>
        /// Frees the handler before its callback table and turns off the finalizer so neither
        /// pointer is released twice.
        /// </summary>
        public void ReleasePointer()
        {
            Scene_handler_release(sceneHandlerPointer);
            Scene_callbacks_release(sceneCallbacksPointer);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only when ReleasePointer was not called.
        /// </summary>
        ~SceneHandler()
        {
            Scene_handler_release(sceneHandlerPointer);
            Scene_callbacks_release(sceneCallbacksPointer);
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void UpdateMeshPartCallback(IntPtr meshPart);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnErrorCallback(IntPtr error, IntPtr errorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void OnWorkzoneOpenedCallback();


        public void openWorkzone(String projectId, String workzoneId)
        {
            Scene_handler_open_workzone(sceneHandlerPointer, projectId, workzoneId);
        }

        /// <summary>
        /// Builds a fresh native camera from the managed Camera for this call and releases it once
        /// the handler has been updated.
        /// </summary>
        public void updateCamera(Camera camera)
        {
            IntPtr cameraPointer = camera.CreatePointer();
            Scene_handler_update_camera(sceneHandlerPointer, cameraPointer);
            Camera.ReleasePointer(cameraPointer);
        }

        public void hideNode(string nodeId)
        {
            Scene_handler_hide_node(sceneHandlerPointer, nodeId);
        }

        public void showNode(string nodeId)
        {
            Scene_handler_show_node(sceneHandlerPointer, nodeId);
        }

        /// <summary>
        /// Copies the managed array into a native buffer of the same length, one element at a time,
        /// hands it to the handler, then releases it. For {1, 0, 1}, a 3-element buffer is created
        /// and indices 0, 1 and 2 get 1, 0 and 1. An empty array yields a 0-element buffer, and a
        /// null array throws from Count() before anything native is created.
        /// </summary>
        public void updateVisibilityBuffer(UInt32[] visibilityBuffer)
        {
            IntPtr visibilityBufferPointer =
                Visibility_buffer_create((UInt32) visibilityBuffer.Count());

            UInt32 i = 0;
            foreach (UInt32 value in visibilityBuffer)
            {
                // i++ uses the index and then advances it, so native positions line up with array
                // order.
                Visibility_buffer_set_element_at(visibilityBufferPointer, i++, value);
            }

            Scene_handler_update_visibility_buffer(sceneHandlerPointer, visibilityBufferPointer);
            Visibility_buffer_release(visibilityBufferPointer);
        }
    }
}
