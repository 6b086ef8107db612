// Stand-in for Unity's Collections package (Unity.Collections) and the job handle of Unity.Jobs: fixed-capacity strings
// that hold their text (truncated to the bytes they can hold, as Unity does in a build) and a handle that completes at once.
using System;
using System.Text;

namespace Unity.Collections
{
    static class FixedText
    {
        // Keeps whole characters that fit in the UTF-8 capacity of the type.
        public static string Fit(string s, int capacity)
        {
            s ??= "";
            if (Encoding.UTF8.GetByteCount(s) <= capacity) return s;
            int n = s.Length;
            while (n > 0 && Encoding.UTF8.GetByteCount(s.Substring(0, n)) > capacity) n--;
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        string text;
        public FixedString32Bytes(string source) { text = FixedText.Fit(source, 29); }
        public bool IsEmpty => string.IsNullOrEmpty(text);
        public override string ToString() => text ?? "";
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
        public static implicit operator FixedString32Bytes(string s) => new(s);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        string text;
        public FixedString64Bytes(string source) { text = FixedText.Fit(source, 61); }
        public bool IsEmpty => string.IsNullOrEmpty(text);
        public override string ToString() => text ?? "";
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString64Bytes(string s) => new(s);
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        string text;
        public FixedString128Bytes(string source) { text = FixedText.Fit(source, 125); }
        public override string ToString() => text ?? "";
        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString128Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
    {
        string text;
        public FixedString512Bytes(string source) { text = FixedText.Fit(source, 509); }
        public override string ToString() => text ?? "";
        public bool Equals(FixedString512Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString512Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}

namespace Unity.Jobs
{
    /// A scheduled job; the stand-in's work is already done when it is returned.
    public struct JobHandle
    {
        public void Complete() { }
    }
}
