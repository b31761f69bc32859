/*
 * Carries a rigid transform (rotation quaternion plus translation) in both directions across the
 * native boundary. The IntPtr constructor copies a native pose into managed objects. CreatePointer
 * does the reverse: it builds a new native pose from the current managed values, and the caller
 * must later free it with ReleasePointer.
 */
using System.Runtime.InteropServices;
using System;

namespace Caldedor.Data
{
    public class Pose
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Pose_quaternion(IntPtr pose);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Pose_translation(IntPtr pose);

        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Pose_create();
        [DllImport("caldedor_sdk_c_api.dll")] private static extern void Pose_release(IntPtr pose);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern void Pose_set_quaternion(IntPtr pose, IntPtr quaternion);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern void Pose_set_translation(IntPtr pose, IntPtr translation);

        /// <summary>
        /// Holds the most recent pointer from CreatePointer; each call overwrites it, and
        /// ReleasePointer does not clear it.
        /// </summary>
        private IntPtr posePointer;

        public Quaternion quaternion { get; set; }
        public Translation translation { get; set; }

        /// <summary>
        /// Starts as the identity transform: quaternion (0, 0, 0, 1) and a zero translation.
        /// </summary>
        public Pose()
        {
            quaternion = new Quaternion();
            translation = new Translation();
        }

        public Pose(IntPtr pose)
        {
            quaternion = new Quaternion(Pose_quaternion(pose));
            translation = new Translation(Pose_translation(pose));
        }

        /// <summary>
        /// Creates a native quaternion and translation one at a time, hands each to the pose
        /// setter, and releases it right after the setter returns. Both properties must be
        /// non-null, or the CreatePointer call on them throws NullReferenceException after the
        /// native pose has already been created.
        /// </summary>
        public IntPtr CreatePointer()
        {
            posePointer = Pose_create();

            IntPtr quaternionPointer = quaternion.CreatePointer();
            Pose_set_quaternion(posePointer, quaternionPointer);
            Quaternion.ReleasePointer(quaternionPointer);

            IntPtr translationPointer = translation.CreatePointer();
            Pose_set_translation(posePointer, translationPointer);
            Translation.ReleasePointer(translationPointer);

            return posePointer;
        }

        /// <summary>
        /// Static and takes the pointer explicitly, so it can free any pointer returned by
        /// CreatePointer.
        /// </summary>
        public static void ReleasePointer(IntPtr pose)
        {
            Pose_release(pose);
        }
    }
}
