// Stands in for the Java runtime types the parts call through .NET for Android: Java.Lang (Object, the base of
// every Android type, with the Tag conversions to and from string and int; ICharSequence; IRunnable and Runnable
// over an Action; a few exceptions), Java.Security.MessageDigest
// (real digests) and Java.Util.Arrays.CopyOfRange. Plain C#; nothing here talks to a JVM.
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace Java.Lang
{
    public interface ICharSequence
    {
        int Length();
        char CharAt(int index);
    }

    /// <summary>Base of the Android types. Plain values become boxes through the conversions used with View.Tag.</summary>
    public class Object : IDisposable
    {
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }

        public static implicit operator Object(string value) => value == null ? null : new String(value);
        public static implicit operator Object(int value) => new Integer(value);
        public static explicit operator string(Object value) => value?.ToString();
        public static explicit operator int(Object value) => value is Integer i ? i.Value : int.Parse(Unbox(value), CultureInfo.InvariantCulture);
        static string Unbox(Object value) => value?.ToString() ?? throw new NullReferenceException();
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string value;
        public String(string value) { this.value = value ?? ""; }
        public int Length() => value.Length;
        public char CharAt(int index) => value[index];
        public override string ToString() => value;
        public override bool Equals(object obj) => obj is String s && s.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public sealed class Integer : Object
    {
        public Integer(int value) { Value = value; }
        public int Value { get; }
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is Integer i && i.Value == Value;
        public override int GetHashCode() => Value;
    }

    public interface IRunnable
    {
        void Run();
    }

    public class Runnable : Object, IRunnable
    {
        readonly Action action;
        public Runnable(Action handler) { action = handler; }
        public virtual void Run() => action?.Invoke();
    }

    public class IllegalStateException : System.InvalidOperationException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public class IllegalArgumentException : System.ArgumentException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public class IndexOutOfBoundsException : System.Exception
    {
        public IndexOutOfBoundsException(string message) : base(message) { }
    }

    /// <summary>Thrown when a call needs a permission the app does not hold.</summary>
    public class SecurityException : System.Exception
    {
        public SecurityException(string message) : base(message) { }
    }
}

namespace Java.Security
{
    public class NoSuchAlgorithmException : System.Exception
    {
        public NoSuchAlgorithmException(string message) : base(message) { }
    }

    /// <summary>Real digests over System.Security.Cryptography; Digest() returns the hash and resets.</summary>
    public sealed class MessageDigest : Java.Lang.Object
    {
        readonly IncrementalHash hash;
        MessageDigest(HashAlgorithmName name) { hash = IncrementalHash.CreateHash(name); }

        public static MessageDigest GetInstance(string algorithm)
        {
            switch ((algorithm ?? "").ToUpperInvariant().Replace("-", ""))
            {
                case "SHA256": return new MessageDigest(HashAlgorithmName.SHA256);
                case "SHA1": case "SHA": return new MessageDigest(HashAlgorithmName.SHA1);
                case "MD5": return new MessageDigest(HashAlgorithmName.MD5);
                default: throw new NoSuchAlgorithmException(algorithm + " MessageDigest not available");
            }
        }

        public void Update(byte[] input) => hash.AppendData(input);
        public byte[] Digest() => hash.GetHashAndReset();
        protected override void Dispose(bool disposing) => hash.Dispose();
    }
}

namespace Java.Util
{
    public static class Arrays
    {
        /// <summary>Copies [from, to); bytes past the end of the source are zero.</summary>
        public static byte[] CopyOfRange(byte[] original, int from, int to)
        {
            if (original == null) throw new NullReferenceException();
            if (from < 0 || from > original.Length) throw new IndexOutOfRangeException();
            if (from > to) throw new ArgumentException(from + " > " + to);
            var copy = new byte[to - from];
            System.Array.Copy(original, from, copy, 0, Math.Min(original.Length - from, to - from));
            return copy;
        }
    }
}
