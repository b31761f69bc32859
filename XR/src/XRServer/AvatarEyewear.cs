/*
 * Avatar eyewear choice: none, glasses or a headset, numbered 0 to 2.
 */
using System;

namespace XRServer
{
    [Serializable]
    public enum AvatarEyewear
    {
        None = 0,
        Glasses = 1,
        HMD = 2
    }
}
