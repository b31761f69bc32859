// Stand-in for Unity's Unity.Collections package: allocator labels and the fixed-capacity UTF-8 strings.
using System;
using System.Text;

namespace Unity.Collections
{
    /// <summary>
    /// The engine's enum also has AudioKernel and FirstUserIndex, which this stub leaves out.
    /// </summary>
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    static class FixedStringText
    {
        /// <summary>The longest prefix of the text whose UTF-8 form fits the capacity (the engine's strings cut whole characters).</summary>
        internal static string Fit(string s, int capacity)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (Encoding.UTF8.GetByteCount(s) <= capacity) return s;
            int n = s.Length;
            while (n > 0 && Encoding.UTF8.GetByteCount(s.AsSpan(0, n)) > capacity) n--;
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>, IComparable<FixedString32Bytes>
    {
        string _text;

        public const int UTF8MaxLengthInBytes = 29;

        public FixedString32Bytes(string source) { _text = FixedStringText.Fit(source, UTF8MaxLengthInBytes); }

        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);

        public string Value => _text ?? "";
        public int Length => Encoding.UTF8.GetByteCount(Value);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;

        public override string ToString() => Value;
        public bool Equals(FixedString32Bytes other) => Value == other.Value;
        public int CompareTo(FixedString32Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o) || obj is string s && Value == s;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>, IComparable<FixedString64Bytes>
    {
        string _text;

        public const int UTF8MaxLengthInBytes = 61;

        public FixedString64Bytes(string source) { _text = FixedStringText.Fit(source, UTF8MaxLengthInBytes); }

        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);

        public string Value => _text ?? "";
        public int Length => Encoding.UTF8.GetByteCount(Value);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;

        public override string ToString() => Value;
        public bool Equals(FixedString64Bytes other) => Value == other.Value;
        public int CompareTo(FixedString64Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString64Bytes o && Equals(o) || obj is string s && Value == s;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>, IComparable<FixedString128Bytes>
    {
        string _text;

        public const int UTF8MaxLengthInBytes = 125;

        public FixedString128Bytes(string source) { _text = FixedStringText.Fit(source, UTF8MaxLengthInBytes); }

        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);

        public string Value => _text ?? "";
        public int Length => Encoding.UTF8.GetByteCount(Value);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;

        public override string ToString() => Value;
        public bool Equals(FixedString128Bytes other) => Value == other.Value;
        public int CompareTo(FixedString128Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString128Bytes o && Equals(o) || obj is string s && Value == s;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
    }

    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>, IComparable<FixedString512Bytes>
    {
        string _text;

        public const int UTF8MaxLengthInBytes = 509;

        public FixedString512Bytes(string source) { _text = FixedStringText.Fit(source, UTF8MaxLengthInBytes); }

        public static implicit operator FixedString512Bytes(string s) => new FixedString512Bytes(s);

        public string Value => _text ?? "";
        public int Length => Encoding.UTF8.GetByteCount(Value);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;

        public override string ToString() => Value;
        public bool Equals(FixedString512Bytes other) => Value == other.Value;
        public int CompareTo(FixedString512Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString512Bytes o && Equals(o) || obj is string s && Value == s;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString512Bytes a, FixedString512Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString512Bytes a, FixedString512Bytes b) => !a.Equals(b);
    }

    public struct FixedString4096Bytes : IEquatable<FixedString4096Bytes>, IComparable<FixedString4096Bytes>
    {
        string _text;

        public const int UTF8MaxLengthInBytes = 4093;

        public FixedString4096Bytes(string source) { _text = FixedStringText.Fit(source, UTF8MaxLengthInBytes); }

        public static implicit operator FixedString4096Bytes(string s) => new FixedString4096Bytes(s);

        public string Value => _text ?? "";
        public int Length => Encoding.UTF8.GetByteCount(Value);
        public int Capacity => UTF8MaxLengthInBytes;
        public bool IsEmpty => Length == 0;

        public override string ToString() => Value;
        public bool Equals(FixedString4096Bytes other) => Value == other.Value;
        public int CompareTo(FixedString4096Bytes other) => string.CompareOrdinal(Value, other.Value);
        public override bool Equals(object obj) => obj is FixedString4096Bytes o && Equals(o) || obj is string s && Value == s;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString4096Bytes a, FixedString4096Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString4096Bytes a, FixedString4096Bytes b) => !a.Equals(b);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        /// <summary>
        /// This stub accepts only unmanaged types, while the engine's SizeOf takes any struct type
        /// argument.
        /// </summary>
        public static unsafe int SizeOf<T>() where T : unmanaged => sizeof(T);
    }
}
