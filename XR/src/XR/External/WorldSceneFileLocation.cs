// primary enum source, IApplicationAPI, must match the order here
namespace XR.External
{
    public enum WorldSceneFileLocation
    {
        /// <summary>
        /// The numbers are explicit, so they stay fixed when members are reordered.
        /// </summary>
        BuildAdjacent = 0,
        EnvVar = 1,
        PlatformSpecific = 2,
        XRCommon = 3
    }
}
