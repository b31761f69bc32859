// Stands in for the WebRTC library's native pixel layouts (WebRtcCSharp.VideoType).
namespace WebRtcCSharp
{
    public enum VideoType
    {
        kBGRA
    }
}
