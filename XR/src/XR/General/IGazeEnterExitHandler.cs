using UnityEngine;

namespace XR.General
{
    /// <summary>
    /// Gaze Enter and Exit handler
    /// </summary>
    public interface IGazeEnterExitHandler
    {
        /// <summary>
        /// On Gaze.Enter object
        /// </summary>
        /// <param name="gazeRayHandler"></param>
        void OnGazeEnter(IGazeRay gazeRayHandler);

        /// <summary>
        /// On Gaze.Exit object
        /// </summary>
        /// <param name="gazeRayHandler"></param>
        void OnGazeExit(IGazeRay gazeRayHandler);

        /// <summary>
        /// Get the name
        /// </summary>
        /// <returns></returns>
        string GetName();
    }
}
