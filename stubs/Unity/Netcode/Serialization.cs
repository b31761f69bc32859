// Stand-in for Unity's Netcode for GameObjects: the byte buffers (FastBufferWriter/Reader), the INetworkSerializable contract and
// BufferSerializer. Values are really written and read back: unmanaged values as their bytes, strings and arrays with a length first.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    // Overload selectors, as in the engine package: they keep the generic overloads apart.
    public struct ForPrimitives { }
    public struct ForStructs { }
    public struct ForNetworkSerializable { }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
        void SerializeValue(ref string s, bool oneByteChars = false);
        void SerializeValue<T>(ref T value, ForPrimitives unused = default) where T : unmanaged;
        void SerializeValue<T>(ref T[] value, ForPrimitives unused = default) where T : unmanaged;
        void SerializeValue<T>(ref T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new();
        void SerializeValue<T>(ref T[] value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new();
        void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new();
        bool PreCheck(int amount);
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        readonly FastBufferWriter _writer;
        internal BufferSerializerWriter(FastBufferWriter writer) { _writer = writer; }
        public bool IsReader => false;
        public bool IsWriter => true;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot retrieve a FastBufferReader from a serializer where IsReader = false");
        public FastBufferWriter GetFastBufferWriter() => _writer;
        public void SerializeValue(ref string s, bool oneByteChars = false) => _writer.WriteValueSafe(s, oneByteChars);
        public void SerializeValue<T>(ref T value, ForPrimitives unused = default) where T : unmanaged => _writer.WriteValueSafe(in value);
        public void SerializeValue<T>(ref T[] value, ForPrimitives unused = default) where T : unmanaged => _writer.WriteValueSafe(value);
        public void SerializeValue<T>(ref T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => _writer.WriteNetworkSerializable(in value);
        public void SerializeValue<T>(ref T[] value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => _writer.WriteNetworkSerializable(value);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => _writer.WriteNetworkSerializable(in value);
        public bool PreCheck(int amount) => _writer.TryBeginWrite(amount);
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        readonly FastBufferReader _reader;
        internal BufferSerializerReader(FastBufferReader reader) { _reader = reader; }
        public bool IsReader => true;
        public bool IsWriter => false;
        public FastBufferReader GetFastBufferReader() => _reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot retrieve a FastBufferWriter from a serializer where IsWriter = false");
        public void SerializeValue(ref string s, bool oneByteChars = false) => _reader.ReadValueSafe(out s, oneByteChars);
        public void SerializeValue<T>(ref T value, ForPrimitives unused = default) where T : unmanaged => _reader.ReadValueSafe(out value);
        public void SerializeValue<T>(ref T[] value, ForPrimitives unused = default) where T : unmanaged => _reader.ReadValueSafe(out value);
        public void SerializeValue<T>(ref T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => _reader.ReadNetworkSerializable(out value);
        public void SerializeValue<T>(ref T[] value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => _reader.ReadNetworkSerializable(out value);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => _reader.ReadNetworkSerializable(out value);
        public bool PreCheck(int amount) => _reader.TryBeginRead(amount);
    }

    public ref struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        TReaderWriter _implementation;

        internal BufferSerializer(TReaderWriter implementation) { _implementation = implementation; }

        public bool IsReader => _implementation.IsReader;
        public bool IsWriter => _implementation.IsWriter;
        public FastBufferReader GetFastBufferReader() => _implementation.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => _implementation.GetFastBufferWriter();
        public void SerializeValue(ref string s, bool oneByteChars = false) => _implementation.SerializeValue(ref s, oneByteChars);
        public void SerializeValue<T>(ref T value, ForPrimitives unused = default) where T : unmanaged => _implementation.SerializeValue(ref value, unused);
        public void SerializeValue<T>(ref T[] value, ForPrimitives unused = default) where T : unmanaged => _implementation.SerializeValue(ref value, unused);
        public void SerializeValue<T>(ref T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => _implementation.SerializeValue(ref value, unused);
        public void SerializeValue<T>(ref T[] value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => _implementation.SerializeValue(ref value, unused);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => _implementation.SerializeNetworkSerializable(ref value);
        public bool PreCheck(int amount) => _implementation.PreCheck(amount);
    }

    public struct FastBufferWriter : IDisposable
    {
        sealed class Buffer
        {
            internal byte[] bytes;
            internal int length;
            internal int position;
            internal int maxCapacity;
        }

        readonly Buffer _b;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            // The allocator argument is ignored and the bytes live in a managed array that doubles
            // in size (up to MaxCapacity) as writes need room, so Dispose frees nothing and the
            // writer stays usable after it; in Netcode the writer holds native memory that Dispose
            // releases and that must not be used afterwards.
            _b = new Buffer { bytes = new byte[Math.Max(size, 0)], maxCapacity = maxSize < size ? size : maxSize };
        }

        public bool IsInitialized => _b != null;
        public int Length => Math.Max(_b.length, _b.position);
        public int Position => _b.position;
        public int Capacity => _b.bytes.Length;
        public int MaxCapacity => _b.maxCapacity;

        public void Seek(int where)
        {
            _b.length = Length;
            _b.position = Math.Min(Math.Max(where, 0), _b.length);
        }

        public bool TryBeginWrite(int bytes) => Grow(bytes, false);

        bool Grow(int bytes, bool throwIfFull)
        {
            int needed = _b.position + bytes;
            if (needed <= _b.bytes.Length) return true;
            if (needed > _b.maxCapacity)
            {
                if (throwIfFull) throw new OverflowException("Writing past the end of the buffer");
                return false;
            }
            int size = Math.Min(Math.Max(needed, _b.bytes.Length * 2), _b.maxCapacity);
            Array.Resize(ref _b.bytes, size);
            return true;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int n = size < 0 ? value.Length - offset : size;
            Grow(n, true);
            Array.Copy(value, offset, _b.bytes, _b.position, n);
            _b.position += n;
        }

        public void WriteByteSafe(byte value) => WriteBytesSafe(new[] { value });

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged
        {
            T copy = value;
            WriteBytesSafe(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).ToArray());
        }

        public void WriteValueSafe<T>(T[] value, ForPrimitives unused = default) where T : unmanaged
        {
            WriteValueSafe(value?.Length ?? 0);
            if (value != null) WriteBytesSafe(MemoryMarshal.AsBytes(value.AsSpan()).ToArray());
        }

        /// <summary>A string: its length, then UTF-16 code units, or single bytes when oneByteChars.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            // A null string is written here as an empty one, length 0 and no characters; Netcode's
            // writer reads the string's Length first and so throws on null.
            s ??= "";
            WriteValueSafe((uint)s.Length);
            if (oneByteChars) { var b = new byte[s.Length]; for (int i = 0; i < s.Length; i++) b[i] = (byte)s[i]; WriteBytesSafe(b); }
            else WriteBytesSafe(MemoryMarshal.AsBytes(s.AsSpan()).ToArray());
        }

        public void WriteNetworkSerializable<T>(in T value) where T : INetworkSerializable
        {
            T copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }

        public void WriteNetworkSerializable<T>(T[] array, int count = -1, int offset = 0) where T : INetworkSerializable
        {
            int n = count < 0 ? (array?.Length ?? 0) - offset : count;
            WriteValueSafe(n);
            for (int i = 0; i < n; i++) WriteNetworkSerializable(in array[offset + i]);
        }

        public void WriteValueSafe<T>(in T value, ForNetworkSerializable unused = default) where T : INetworkSerializable => WriteNetworkSerializable(in value);

        public byte[] ToArray()
        {
            var result = new byte[Length];
            Array.Copy(_b.bytes, result, result.Length);
            return result;
        }

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class Buffer
        {
            internal byte[] bytes;
            internal int position;
        }

        readonly Buffer _b;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            int n = length < 0 ? buffer.Length - offset : length;
            var copy = new byte[n];
            Array.Copy(buffer, offset, copy, 0, n);
            _b = new Buffer { bytes = copy };
        }

        /// <summary>
        /// This stub always copies the writer's bytes, even for Allocator.None, so writes made to
        /// the writer afterwards are not seen by this reader; in Netcode, Allocator.None makes the
        /// reader point straight at the writer's memory without a copy.
        /// </summary>
        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }

        public bool IsInitialized => _b != null;
        public int Length => _b.bytes.Length;
        public int Position => _b.position;

        public void Seek(int where) => _b.position = Math.Min(Math.Max(where, 0), Length);
        public bool TryBeginRead(int bytes) => _b.position + bytes <= Length;

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer");
            value ??= new byte[offset + size];
            Array.Copy(_b.bytes, _b.position, value, offset, size);
            _b.position += size;
        }

        public void ReadByteSafe(out byte value)
        {
            var b = new byte[1];
            ReadBytesSafe(ref b, 1);
            value = b[0];
        }

        public void ReadValueSafe<T>(out T value, ForPrimitives unused = default) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(_b.bytes.AsSpan(_b.position, size));
            _b.position += size;
        }

        public void ReadValueSafe<T>(out T[] value, ForPrimitives unused = default) where T : unmanaged
        {
            ReadValueSafe(out int count);
            value = new T[count];
            int size = count * Marshal.SizeOf<T>();
            if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer");
            _b.bytes.AsSpan(_b.position, size).CopyTo(MemoryMarshal.AsBytes(value.AsSpan()));
            _b.position += size;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            int n = (int)length;
            if (oneByteChars)
            {
                var b = new byte[n];
                ReadBytesSafe(ref b, n);
                var chars = new char[n];
                for (int i = 0; i < n; i++) chars[i] = (char)b[i];
                s = new string(chars);
            }
            else
            {
                if (!TryBeginRead(n * 2)) throw new OverflowException("Reading past the end of the buffer");
                s = new string(MemoryMarshal.Cast<byte, char>(_b.bytes.AsSpan(_b.position, n * 2)));
                _b.position += n * 2;
            }
        }

        public void ReadNetworkSerializable<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }

        public void ReadNetworkSerializable<T>(out T[] value) where T : INetworkSerializable, new()
        {
            ReadValueSafe(out int count);
            value = new T[count];
            for (int i = 0; i < count; i++) ReadNetworkSerializable(out value[i]);
        }

        public void ReadValueSafe<T>(out T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => ReadNetworkSerializable(out value);

        public byte[] ToArray() => (byte[])_b.bytes.Clone();

        public void Dispose() { }
    }

    public enum NetworkDelivery { Unreliable = 0, UnreliableSequenced = 1, Reliable = 2, ReliableSequenced = 3, ReliableFragmentedSequenced = 4 }

    /// <summary>Named and unnamed messages: in this one process a message sent to a connected client (the local one) is handled at once.</summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        public delegate void UnnamedMessageDelegate(ulong clientId, FastBufferReader reader);

        public event UnnamedMessageDelegate OnUnnamedMessage;

        readonly NetworkManager _manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        bool Delivers(ulong clientId) => _manager.IsListening && _manager.ConnectedClients.ContainsKey(clientId);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // The delivery argument is ignored and the handler runs inside this call, before
            // SendNamedMessage returns, with a fresh reader over a copy of the stream; Netcode
            // queues the message and the receiver's handler runs later, when incoming messages are
            // processed.
            if (!Delivers(clientId) || !_handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) return;
            handler(_manager.LocalClientId, new FastBufferReader(messageStream, Allocator.None));
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in clientIds) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, _manager.ConnectedClientsIds, messageStream, networkDelivery);

        public void SendUnnamedMessage(ulong clientId, FastBufferWriter messageBuffer, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (Delivers(clientId)) OnUnnamedMessage?.Invoke(_manager.LocalClientId, new FastBufferReader(messageBuffer, Allocator.None));
        }

        public void SendUnnamedMessageToAll(FastBufferWriter messageBuffer, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in _manager.ConnectedClientsIds) SendUnnamedMessage(id, messageBuffer, networkDelivery);
        }
    }
}
