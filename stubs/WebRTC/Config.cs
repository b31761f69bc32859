// Stands in for the WebRTC library's configuration types (Byn.Awrtc: MediaConfig, NetworkConfig,
// IceServer, FramePixelFormat): plain data, as the callers set it.
using System.Collections.Generic;

namespace Byn.Awrtc
{
    public enum FramePixelFormat
    {
        ABGR
    }

    public class MediaConfig
    {
        public bool Audio { get; set; }
        public bool Video { get; set; }
        /// <summary>The capture device; null for the default device.</summary>
        public string VideoDeviceName { get; set; }
        public FramePixelFormat Format { get; set; } = FramePixelFormat.ABGR;
        public int MinWidth { get; set; }
        public int MinHeight { get; set; }
        public int MaxWidth { get; set; }
        public int MaxHeight { get; set; }
        public int IdealWidth { get; set; }
        public int IdealHeight { get; set; }
        public int IdealFrameRate { get; set; }
    }

    public class IceServer
    {
        public IceServer(string url, string user, string password)
        {
            Urls = new List<string> { url };
            Username = user;
            Credential = password;
        }

        public List<string> Urls { get; }
        public string Username { get; }
        public string Credential { get; }
    }

    public class NetworkConfig
    {
        public List<IceServer> IceServers { get; } = new List<IceServer>();
        public string SignalingUrl { get; set; }
    }
}
