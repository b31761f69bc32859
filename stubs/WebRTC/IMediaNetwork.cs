// Stands in for the WebRTC library's media network interface (Byn.Awrtc.IMediaNetwork).
using System;

namespace Byn.Awrtc
{
    /// <summary>A signaling server or client carrying media; events are read with Dequeue.</summary>
    public interface IMediaNetwork : IDisposable
    {
        void Configure(MediaConfig config);
        void StartServer(string address);
        void StopServer();
        ConnectionId Connect(string address);
        void Shutdown();
        void SetMute(bool mute);
        /// <summary>The newest frame received from the connection, or null when none came since the last call.</summary>
        IFrame TryGetFrame(ConnectionId id);
        void Update();
        bool Dequeue(out NetworkEvent evt);
        void Flush();
    }
}
