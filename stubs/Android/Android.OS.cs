// Stands in for Android.OS (Bundle as a typed key/value bag, Looper as the device's UI thread, Build from the device
// settings, AsyncTask.Execute on the thread pool, the Parcel/IParcelable/IBinder types) and Android.Net.Uri
// (Parse and the parts the device uses to decide which system app opens a link).
using System.Collections.Generic;
using System.Linq;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Bundle() { }

        public bool ContainsKey(string key) => values.ContainsKey(key);
        public object Get(string key) => values.TryGetValue(key, out var v) ? v : null;
        internal IEnumerable<KeyValuePair<string, object>> Entries => values;

        public void PutString(string key, string value) => values[key] = value;
        public void PutStringArray(string key, string[] value) => values[key] = value;
        public void PutInt(string key, int value) => values[key] = value;
        public void PutBoolean(string key, bool value) => values[key] = value;
        public void PutParcelable(string key, IParcelable value) => values[key] = value;
        public string GetString(string key) => Get(key) as string;
        public string[] GetStringArray(string key) => Get(key) as string[];
        public int GetInt(string key, int defaultValue = 0) => Get(key) is int v ? v : defaultValue;
        public bool GetBoolean(string key, bool defaultValue = false) => Get(key) is bool v ? v : defaultValue;

        public override string ToString() => "Bundle[{" + string.Join(", ", values.Select(kv => kv.Key + "=" + Show(kv.Value))) + "}]";
        static string Show(object v) => v is string[] a ? "[" + string.Join(", ", a) + "]" : v?.ToString() ?? "null";
    }

    public interface IParcelable
    {
    }

    /// <summary>Only named as a constructor parameter; nothing is ever read from it.</summary>
    public sealed class Parcel : Java.Lang.Object
    {
        Parcel() { }
    }

    /// <summary>A window token.</summary>
    public interface IBinder
    {
    }

    /// <summary>API levels (the device's comes from its settings, 34 by default).</summary>
    public enum BuildVersionCodes
    {
        O = 26,
        UpsideDownCake = 34,
    }

    /// <summary>The device's identity, from its settings.</summary>
    public static class Build
    {
        /// <summary>"unknown" from API 26 on, as apps without the phone permission read it.</summary>
        public static string Serial => "unknown";
        public static string Device => AndroidHost.Device.Require().Settings.BuildDevice;
        public static string Model => AndroidHost.Device.Require().Settings.BuildModel;

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)AndroidHost.Device.Require().Settings.SdkInt;
        }
    }

    /// <summary>Execute runs the runnable on the thread pool (the host waits for it); an exception is an app crash.</summary>
    public abstract class AsyncTask : Java.Lang.Object
    {
        public static void Execute(Java.Lang.IRunnable runnable) => AndroidHost.Device.Require().RunInBackground(runnable.Run);
    }

    /// <summary>The device has one looper: its UI thread.</summary>
    public sealed class Looper : Java.Lang.Object
    {
        internal Looper() { }
        public static Looper MainLooper => AndroidHost.Device.Require().UiLooper;
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new System.NullReferenceException());

        /// <summary>Letters, digits, '+', '-' and '.' before the first ':' (starting with a letter); null when relative.</summary>
        public string Scheme
        {
            get
            {
                int colon = text.IndexOf(':');
                if (colon <= 0 || !char.IsAsciiLetter(text[0])) return null;
                return text.Take(colon).All(c => char.IsAsciiLetterOrDigit(c) || c == '+' || c == '-' || c == '.') ? text.Substring(0, colon) : null;
            }
        }

        public override string ToString() => text;
        public override bool Equals(object obj) => obj is Uri u && u.text == text;
        public override int GetHashCode() => text.GetHashCode();
    }
}
