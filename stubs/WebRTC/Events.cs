// Stands in for the WebRTC library's events (Byn.Awrtc: ConnectionId, NetworkEvent, the call
// events and their arguments, IFrame): plain data.
using System;

namespace Byn.Awrtc
{
    /// <summary>
    /// Event types hold their constructor's arguments in get-only properties. ConnectionId bases
    /// equality, hashing and text on its short id alone. FrameUpdateEventArgs.IsRemote compares
    /// against the INVALID value of -1, so a frame event built with any other id, such as 0, counts
    /// as remote.
    /// </summary>
    public struct ConnectionId : IEquatable<ConnectionId>
    {
        public static readonly ConnectionId INVALID = new ConnectionId(-1);

        public short id;

        public ConnectionId(short id)
        {
            this.id = id;
        }

        public bool Equals(ConnectionId other) => id == other.id;
        public override bool Equals(object obj) => obj is ConnectionId other && Equals(other);
        public override int GetHashCode() => id;
        public static bool operator ==(ConnectionId a, ConnectionId b) => a.id == b.id;
        public static bool operator !=(ConnectionId a, ConnectionId b) => a.id != b.id;
        public override string ToString() => id.ToString();
    }

    public enum NetEventType
    {
        NewConnection,
        ConnectionFailed,
        Disconnected,
        ServerInitialized,
        ServerInitFailed,
        ServerClosed
    }

    public struct NetworkEvent
    {
        public NetworkEvent(NetEventType type, ConnectionId connectionId, object info)
        {
            Type = type;
            ConnectionId = connectionId;
            Info = info;
        }

        public NetEventType Type { get; }
        public ConnectionId ConnectionId { get; }
        /// <summary>The server address for the server events, else null.</summary>
        public object Info { get; }
    }

    /// <summary>A video frame: raw pixels of Width x Height.</summary>
    public interface IFrame
    {
        int Width { get; }
        int Height { get; }
        byte[] Buffer { get; }
    }

    public enum CallEventType
    {
        WaitForIncomingCall,
        CallAccepted,
        CallEnded,
        ListeningFailed,
        ConnectionFailed,
        ConfigurationComplete,
        ConfigurationFailed,
        FrameUpdate,
        Message
    }

    public class CallEventArgs : EventArgs
    {
        public CallEventArgs(CallEventType type)
        {
            Type = type;
        }

        public CallEventType Type { get; }
    }

    public class WaitForIncomingCallEventArgs : CallEventArgs
    {
        public WaitForIncomingCallEventArgs(string address) : base(CallEventType.WaitForIncomingCall)
        {
            Address = address;
        }

        public string Address { get; }
    }

    public class CallAcceptedEventArgs : CallEventArgs
    {
        public CallAcceptedEventArgs(ConnectionId connectionId) : base(CallEventType.CallAccepted)
        {
            ConnectionId = connectionId;
        }

        public ConnectionId ConnectionId { get; }
    }

    public class ErrorInfo
    {
        public ErrorInfo(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }

    public class ErrorEventArgs : CallEventArgs
    {
        public ErrorEventArgs(CallEventType type, ErrorInfo info) : base(type)
        {
            Info = info;
        }

        public ErrorInfo Info { get; }
    }

    public class FrameUpdateEventArgs : CallEventArgs
    {
        public FrameUpdateEventArgs(ConnectionId connectionId, IFrame frame, FramePixelFormat format) : base(CallEventType.FrameUpdate)
        {
            ConnectionId = connectionId;
            Frame = frame;
            Format = format;
        }

        public ConnectionId ConnectionId { get; }
        /// <summary>True for a frame from the other side, false for the local camera's.</summary>
        public bool IsRemote => ConnectionId != ConnectionId.INVALID;
        public IFrame Frame { get; }
        public FramePixelFormat Format { get; }
    }

    public class MessageEventArgs : CallEventArgs
    {
        public MessageEventArgs(ConnectionId connectionId, string content) : base(CallEventType.Message)
        {
            ConnectionId = connectionId;
            Content = content;
        }

        public ConnectionId ConnectionId { get; }
        public string Content { get; }
    }

    /// <summary>A listening or calling peer-to-peer call.</summary>
    public interface ICall : IDisposable
    {
        event EventHandler<CallEventArgs> CallEvent;

        void Configure(MediaConfig config);
        void Listen(string address);
        void Call(string address);
        bool HasAudioTrack(ConnectionId id);
        bool HasVideoTrack(ConnectionId id);
    }
}
