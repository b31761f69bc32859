/*
 * Serializable flags, so Head and Torso combine as 3, and None is 0.
 */
using System;

namespace XRServer
{
    [Serializable]
    [Flags]
    public enum AvatarBody
    {
        None = 0,
        Head = 1,
        Torso = 2
    }
}
