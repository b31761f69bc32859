// Stands in for the WebRTC library's call (Byn.Awrtc.ICall implementation): a plain stand-in with
// no peer in this process. Listen raises WaitForIncomingCall; a Call finds no one listening and
// raises ConnectionFailed; Configure and Dispose raise nothing.
using System;

namespace Byn.Awrtc.Unity
{
    internal class LocalCall : ICall
    {
        public event EventHandler<CallEventArgs> CallEvent;

        public void Configure(MediaConfig config)
        {
        }

        public void Listen(string address) => CallEvent?.Invoke(this, new WaitForIncomingCallEventArgs(address));

        public void Call(string address) => CallEvent?.Invoke(this, new ErrorEventArgs(CallEventType.ConnectionFailed, new ErrorInfo("No one listens on " + address)));

        public bool HasAudioTrack(ConnectionId id) => false;

        public bool HasVideoTrack(ConnectionId id) => false;

        public void Dispose()
        {
            CallEvent = null;
        }
    }
}
