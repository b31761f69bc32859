// Stands in for the WebRTC library's media network (Byn.Awrtc.IMediaNetwork implementation): a
// plain stand-in in which the signaling server is this process. A server listens on its address;
// a client of the same process that connects to that address becomes its one local peer; each
// side gets the events the library raises. A peer's frames are the ones the serving side's
// video device (NativeVideoInput) was last given.
using System.Collections.Generic;
using Byn.Awrtc.Native;

namespace Byn.Awrtc.Unity
{
    internal class LocalMediaNetwork : IMediaNetwork
    {
        private static readonly Dictionary<string, LocalMediaNetwork> Servers = new Dictionary<string, LocalMediaNetwork>();

        private readonly EventQueue _events = new EventQueue();
        private readonly Dictionary<ConnectionId, Link> _links = new Dictionary<ConnectionId, Link>();
        private readonly NativeVideoInput _videoInput;
        private MediaConfig _config = new MediaConfig();
        private string _serverAddress;
        private short _nextId;

        /// <summary>
        /// The events of a side, each raised from the frame after the call that caused it, as the
        /// library's signaling round trip does.
        /// </summary>
        private class EventQueue
        {
            private readonly Queue<(NetworkEvent Event, int Frame)> _queue = new Queue<(NetworkEvent, int)>();

            public void Enqueue(NetworkEvent evt) => _queue.Enqueue((evt, UnityEngine.Time.frameCount));

            public bool TryDequeue(out NetworkEvent evt)
            {
                evt = default;
                if (_queue.Count == 0 || _queue.Peek().Frame >= UnityEngine.Time.frameCount)
                {
                    return false;
                }
                evt = _queue.Dequeue().Event;
                return true;
            }
        }

        private class Link
        {
            public LocalMediaNetwork Peer;
            public ConnectionId PeerId;
            public int LastFrame;
        }

        public LocalMediaNetwork(NetworkConfig config, NativeVideoInput videoInput)
        {
            NetworkConfig = config;
            _videoInput = videoInput;
        }

        public NetworkConfig NetworkConfig { get; }

        public bool IsMute { get; private set; }

        public void Configure(MediaConfig config)
        {
            _config = config;
        }

        public void StartServer(string address)
        {
            lock (Servers)
            {
                if (_serverAddress != null || string.IsNullOrEmpty(address) || Servers.ContainsKey(address))
                {
                    _events.Enqueue(new NetworkEvent(NetEventType.ServerInitFailed, ConnectionId.INVALID, address));
                    return;
                }
                Servers[address] = this;
                _serverAddress = address;
            }
            _events.Enqueue(new NetworkEvent(NetEventType.ServerInitialized, ConnectionId.INVALID, address));
        }

        public void StopServer()
        {
            if (_serverAddress == null)
            {
                return;
            }
            lock (Servers)
            {
                Servers.Remove(_serverAddress);
            }
            _events.Enqueue(new NetworkEvent(NetEventType.ServerClosed, ConnectionId.INVALID, _serverAddress));
            _serverAddress = null;
        }

        public ConnectionId Connect(string address)
        {
            LocalMediaNetwork server = null;
            lock (Servers)
            {
                if (address != null)
                {
                    Servers.TryGetValue(address, out server);
                }
            }
            if (server == null || server == this)
            {
                _events.Enqueue(new NetworkEvent(NetEventType.ConnectionFailed, ConnectionId.INVALID, null));
                return ConnectionId.INVALID;
            }

            ConnectionId localId = NextId();
            ConnectionId serverId = server.NextId();
            _links[localId] = new Link { Peer = server, PeerId = serverId };
            server._links[serverId] = new Link { Peer = this, PeerId = localId };
            _events.Enqueue(new NetworkEvent(NetEventType.NewConnection, localId, null));
            server._events.Enqueue(new NetworkEvent(NetEventType.NewConnection, serverId, null));
            return localId;
        }

        public void Shutdown()
        {
            foreach (KeyValuePair<ConnectionId, Link> link in new List<KeyValuePair<ConnectionId, Link>>(_links))
            {
                _links.Remove(link.Key);
                _events.Enqueue(new NetworkEvent(NetEventType.Disconnected, link.Key, null));
                if (link.Value.Peer._links.Remove(link.Value.PeerId))
                {
                    link.Value.Peer._events.Enqueue(new NetworkEvent(NetEventType.Disconnected, link.Value.PeerId, null));
                }
            }
            StopServer();
        }

        public void Dispose()
        {
            Shutdown();
        }

        public void SetMute(bool mute)
        {
            IsMute = mute;
        }

        public IFrame TryGetFrame(ConnectionId id)
        {
            if (!_links.TryGetValue(id, out Link link) || link.Peer._config == null || !link.Peer._config.Video)
            {
                return null;
            }
            IFrame frame = _videoInput.GetFrame(link.Peer._config.VideoDeviceName, out int number);
            if (frame == null || number == link.LastFrame)
            {
                return null;
            }
            link.LastFrame = number;
            return frame;
        }

        /// <summary>
        /// This is empty in this stub, because the calls above queue events directly and Dequeue
        /// releases each one from the next frame on. The library's Update instead processes network
        /// events and is meant to run every frame.
        /// </summary>
        public void Update()
        {
        }

        public bool Dequeue(out NetworkEvent evt)
        {
            return _events.TryDequeue(out evt);
        }

        public void Flush()
        {
        }

        private ConnectionId NextId()
        {
            return new ConnectionId(++_nextId);
        }
    }
}
