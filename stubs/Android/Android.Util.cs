// Stands in for Android.Util: Log (each line "<L>/<tag>: <msg>" goes to standard error and is kept for the host),
// Base64 with the platform's flags, DisplayMetrics (from the device settings), the units of a dimension and the
// attribute-set interface.
using System;
using System.Collections.Generic;
using System.Text;

namespace Android.Util
{
    public static class Log
    {
        static readonly List<string> lines = new List<string>();
        /// <summary>Whether lines are also written to standard error (the device settings set it at boot).</summary>
        internal static bool Echo = true;

        public static int Verbose(string tag, string msg) => Write('V', tag, msg);
        public static int Debug(string tag, string msg) => Write('D', tag, msg);
        public static int Info(string tag, string msg) => Write('I', tag, msg);
        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);

        static int Write(char level, string tag, string msg)
        {
            string line = level + "/" + (tag ?? "null") + ": " + (msg ?? "null");
            lock (lines) lines.Add(line);
            if (Echo) Console.Error.WriteLine(line);
            return Encoding.UTF8.GetByteCount(line);
        }

        internal static string[] Lines() { lock (lines) return lines.ToArray(); }
        internal static void Clear() { lock (lines) lines.Clear(); }
    }

    [Flags]
    public enum Base64Flags
    {
        Default = 0,
        NoPadding = 1,
        NoWrap = 2,
        Crlf = 4,
        UrlSafe = 8,
    }

    public static class Base64
    {
        /// <summary>Without NoWrap, lines of 76 characters each end with '\n' (or "\r\n" with Crlf).</summary>
        public static string EncodeToString(byte[] input, Base64Flags flags)
        {
            string s = Convert.ToBase64String(input);
            if (flags.HasFlag(Base64Flags.UrlSafe)) s = s.Replace('+', '-').Replace('/', '_');
            if (flags.HasFlag(Base64Flags.NoPadding)) s = s.TrimEnd('=');
            if (flags.HasFlag(Base64Flags.NoWrap) || s.Length == 0) return s;
            string eol = flags.HasFlag(Base64Flags.Crlf) ? "\r\n" : "\n";
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i += 76) sb.Append(s, i, Math.Min(76, s.Length - i)).Append(eol);
            return sb.ToString();
        }
    }

    public enum DisplayMetricsDensity
    {
        Low = 120,
        Medium = 160,
        High = 240,
        Xhigh = 320,
        Xxhigh = 480,
        Xxxhigh = 640,
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2,
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }
        public DisplayMetricsDensity DensityDpi { get; set; }
        public float ScaledDensity { get; set; }
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
    }

    /// <summary>The attributes of a view in a layout file.</summary>
    public interface IAttributeSet
    {
        int AttributeCount { get; }
        string GetAttributeName(int index);
        string GetAttributeValue(int index);
        string GetAttributeValue(string namespaceUri, string name);
    }
}
