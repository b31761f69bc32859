/*
 * Avatar gender option, numbered 0 to 2, with Neutral as 0.
 */
using System;

namespace XRServer
{
    [Serializable]
    public enum AvatarGender
    {
        Neutral = 0,
        Male = 1,
        Female = 2
    }
}
