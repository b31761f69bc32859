using UnityEngine;

namespace XRServer
{
    /// <summary>
    /// How a user appears to the others in a session: name, colour and avatar options, and the
    /// device they use. Sent to the server once the local user starts.
    /// </summary>
    public struct AvatarData
    {
        public string userName;
        public Color colour;
        public bool isMale;
        public AvatarEyewear eyewear;
        public AvatarHeadwear headwear;
        public AvatarBody body;
        public DevicePlatform devicePlatform;
    }
}
