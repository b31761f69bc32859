// Stand-in for Unity's Netcode for GameObjects: network variables and lists hold their value in this one process and raise their change events.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone = 0, Owner = 1 }
    public enum NetworkVariableWritePermission { Server = 0, Owner = 1 }

    public abstract class NetworkVariableBase : IDisposable
    {
        public NetworkVariableReadPermission ReadPerm { get; }
        public NetworkVariableWritePermission WritePerm { get; }

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        public virtual void Dispose() { }
    }

    [Serializable]
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        [UnityEngine.SerializeField] T _value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm)
        {
            _value = value;
        }

        /// <summary>Setting a different value raises OnValueChanged with the previous and new values.</summary>
        public virtual T Value
        {
            get => _value;
            set
            {
                // Setting Value never checks WritePerm, so any caller may change it; in Netcode
                // for GameObjects a client without write permission that sets Value gets an
                // exception.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, _value);
            }
        }
    }

    public struct NetworkListEvent<T>
    {
        public enum EventType : byte { Add = 0, Insert = 1, Remove = 2, RemoveAt = 3, Value = 4, Clear = 5, Full = 6 }

        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        readonly List<T> _list = new List<T>();

        public NetworkList(IEnumerable<T> values = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm)
        {
            if (values != null) _list.AddRange(values);
        }

        public NetworkList() : this(null) { }

        public int Count => _list.Count;

        public T this[int index]
        {
            get => _list[index];
            set
            {
                T previous = _list[index];
                _list[index] = value;
                if (!previous.Equals(value)) Raise(NetworkListEvent<T>.EventType.Value, value, index, previous);
            }
        }

        void Raise(NetworkListEvent<T>.EventType type, T value, int index, T previous = default)
            => OnListChanged?.Invoke(new NetworkListEvent<T> { Type = type, Value = value, Index = index, PreviousValue = previous });

        /// <summary>
        /// Add, Insert, Remove, RemoveAt, Clear and the indexer also ignore WritePerm here, and the
        /// event is raised at once in this process; in Netcode a client without write permission is
        /// refused.
        /// </summary>
        public void Add(T item) { _list.Add(item); Raise(NetworkListEvent<T>.EventType.Add, item, _list.Count - 1); }
        public void Insert(int index, T item) { _list.Insert(index, item); Raise(NetworkListEvent<T>.EventType.Insert, item, index); }
        public bool Contains(T item) => _list.Contains(item);
        public int IndexOf(T item) => _list.IndexOf(item);

        public bool Remove(T item)
        {
            int index = _list.IndexOf(item);
            if (index < 0) return false;
            _list.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.Remove, item, index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T item = _list[index];
            _list.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.RemoveAt, item, index);
        }

        public void Clear() { _list.Clear(); Raise(NetworkListEvent<T>.EventType.Clear, default, 0); }

        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }
}
