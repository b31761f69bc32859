/*
 * Holds camera settings as managed properties and copies them into a native camera on demand.
 * CreatePointer creates a native camera and pushes the mode, pose, clip distances and screen size.
 * It pushes field of view and view-to-world scale only when those options hold a value. The caller
 * owns the returned pointer and frees it with ReleasePointer, as SceneHandler.updateCamera does.
 */
using System;
using System.Runtime.InteropServices;
using Caldedor.Data;
using Caldedor.Utils;

namespace Caldedor.Viewer.Scene
{
    public class Camera
    {

        /// <summary>
        /// Passed to native as UInt32 by enum position: Perspective is 0 and Orthographic is 1.
        /// </summary>
        public enum Mode
        {
            Perspective,
            Orthographic
        }


        public Mode mode { get; set; }
        public Pose pose { get; set; }
        public float near { get; set; }
        public float far { get; set; }
        public UInt32 screenWidth { get; set; }
        public UInt32 screenHeight { get; set; }
        /// <summary>
        /// When this option is empty, nothing is sent and the native camera keeps whatever
        /// Camera_create gave it.
        /// </summary>
        public Option<float> fieldOfView { get; set; }
        public Option<float> viewToWorldScale { get; set; }


        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_create();

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Camera_release(IntPtr camera);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Camera_set_mode(IntPtr camera, UInt32 mode);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Camera_set_pose(IntPtr camera, IntPtr pose);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Camera_set_near(IntPtr camera, float near);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Camera_set_far(IntPtr camera, float far);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Camera_set_screen_width(IntPtr camera, UInt32 screenWidth);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Camera_set_screen_height(IntPtr camera, UInt32 screenHeight);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Camera_set_field_of_view(IntPtr camera, IntPtr fieldOfView);

        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern void Camera_set_view_to_world_scale(IntPtr camera, IntPtr viewToWorldScale);


        /// <summary>
        /// Each call allocates a new native camera, so every returned pointer must be passed to
        /// ReleasePointer once.
        /// </summary>
        public IntPtr CreatePointer()
        {
            IntPtr camera = Camera_create();

            Camera_set_mode(camera, (UInt32) mode);
            setPose(camera);
            Camera_set_near(camera, near);
            Camera_set_far(camera, far);
            Camera_set_screen_height(camera, screenHeight);
            Camera_set_screen_width(camera, screenWidth);
            setFieldOfView(camera);
            setViewToWorldScale(camera);

            return camera;
        }

        public static void ReleasePointer(IntPtr camera)
        {
            Camera_release(camera);
        }

        /// <summary>
        /// The native pose exists only for the duration of Camera_set_pose and is released right
        /// after it.
        /// </summary>
        private void setPose(IntPtr camera)
        {
            IntPtr posePointer = pose.CreatePointer();
            Camera_set_pose(camera, posePointer);
            Pose.ReleasePointer(posePointer);
        }

        private void setFieldOfView(IntPtr camera)
        {
            if (fieldOfView.hasValue)
            {
                // The float is copied into unmanaged memory (Marshal.SizeOf gives 4 bytes) and
                // passed by pointer, matching the IntPtr parameter of the native setter.
                var fieldOfViewPointer = Marshal.AllocHGlobal(Marshal.SizeOf(fieldOfView.value));
                Marshal.StructureToPtr(fieldOfView.value, fieldOfViewPointer, false);
                Camera_set_field_of_view(camera, fieldOfViewPointer);
            }
        }

        private void setViewToWorldScale(IntPtr camera)
        {
            // Same pattern as setFieldOfView: nothing is sent when the option is empty.
            if (viewToWorldScale.hasValue)
            {
                var viewToWorldScalePointer = Marshal.AllocHGlobal(Marshal.SizeOf(viewToWorldScale.value));
                Marshal.StructureToPtr(viewToWorldScale.value, viewToWorldScalePointer, false);
                Camera_set_view_to_world_scale(camera, viewToWorldScalePointer);
            }
        }

    }

}
