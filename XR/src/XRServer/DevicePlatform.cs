/*
 * Device platform a user runs on, from desktop to various headsets, numbered 0 to 9 with None as
 * 0.
 */
namespace XRServer
{
    public enum DevicePlatform
    {
        None = 0,
        Desktop = 1,
        Vive = 2,
        Oculus = 3,
        WindowsMR = 4,
        Index = 5,
        HoloLens = 6,
        HoloLens2 = 7,
        MagicLeap = 8,
        HTCFocus3 = 9
    }
}
