/*
 * Avatar headwear: none, hair, cap, or cap with hair, numbered 0 to 3.
 */
using System;

namespace XRServer
{
    [Serializable]
    public enum AvatarHeadwear
    {
        None = 0,
        Hair = 1,
        Cap = 2,
        CapWithHair = 3
    }
}
