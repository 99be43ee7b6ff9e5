// Stands in for Android.Content (Context, Intent with its flags, dialog callbacks), Android.Content.PM (the package
// manager's view of the app: version name from the device settings, signing certificates with real bytes, permission
// results, screen orientations) and Android.Content.Res (Resources: values by id from the device's resource table,
// display metrics; ColorStateList).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using AndroidHost;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string InputMethodService = "input_method";

        public virtual string PackageName => Device.Require().Settings.PackageName;
        public virtual PackageManager PackageManager => Device.Require().PackageManager;
        public virtual Resources Resources => Device.Require().Resources;
        public virtual Looper MainLooper => Looper.MainLooper;
        public virtual Context ApplicationContext => Device.Require().Application;
        public virtual Java.Lang.Object GetSystemService(string name) => Device.Require().GetSystemService(name);
        /// <summary>An explicit intent starts its activity (posted to the UI thread); an implicit one goes to the system, which throws ActivityNotFoundException when no app handles it.</summary>
        public virtual void StartActivity(Intent intent) => Device.Require().StartActivity(intent);
        public string GetString(int resId) => Resources.GetString(resId);
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public string PackageName { get; }
        public string ClassName { get; }
        public override string ToString() => PackageName + "/" + ClassName;
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        ClearTask = 0x00008000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";

        Bundle extras;
        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { SetClass(packageContext, type); }

        public Intent SetClass(Context packageContext, Type type) { ActivityType = type; Component = new ComponentName(packageContext.PackageName, type.FullName); return this; }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public ComponentName Component { get; private set; }
        /// <summary>The activity class of an explicit intent (the host reads it to create the activity).</summary>
        internal Type ActivityType { get; private set; }
        public Bundle Extras => extras;
        public ActivityFlags Flags { get; set; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }

        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        Bundle Bag => extras ??= new Bundle();
        public Intent PutExtra(string name, string value) { Bag.PutString(name, value); return this; }
        public Intent PutExtra(string name, string[] value) { Bag.PutStringArray(name, value); return this; }
        public Intent PutExtra(string name, IParcelable value) { Bag.PutParcelable(name, value); return this; }
        public string GetStringExtra(string name) => extras?.GetString(name);
        public string[] GetStringArrayExtra(string name) => extras?.GetStringArray(name);

        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null) parts.Add("act=" + Action);
            if (Data != null) parts.Add("dat=" + Data);
            if (Component != null) parts.Add("cmp=" + Component);
            // The extras are printed in full, with cmp before flg, while Android's Intent.toString
            // prints flg before cmp and shows only "(has extras)" for the extras.
            if (Flags != 0) parts.Add("flg=0x" + ((int)Flags).ToString("x"));
            if (extras != null) parts.Add("extras=" + extras);
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public interface IDialogInterface
    {
        void Cancel();
        void Dismiss();
    }

    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
        Neutral = -3,
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        /// <summary>The item index, or a DialogButtonType value for a button.</summary>
        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        SigningCertificates = 0x08000000,
    }

    public class PackageManager : Java.Lang.Object
    {
        internal PackageManager() { }

        /// <summary>Knows only the app itself; SigningInfo is filled only when SigningCertificates is asked for.</summary>
        public virtual PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var settings = Device.Require().Settings;
            if (packageName != settings.PackageName) throw new NameNotFoundException(packageName);
            return new PackageInfo
            {
                PackageName = settings.PackageName,
                VersionName = settings.VersionName,
                SigningInfo = flags.HasFlag(PackageInfoFlags.SigningCertificates) ? new SigningInfo(new Signature(settings.SigningCertificate)) : null,
            };
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public SigningInfo SigningInfo { get; set; }
    }

    public sealed class SigningInfo : Java.Lang.Object
    {
        readonly Signature[] signers;
        internal SigningInfo(params Signature[] signers) { this.signers = signers; }
        public Signature[] GetApkContentsSigners() => (Signature[])signers.Clone();
    }

    /// <summary>A signing certificate's bytes.</summary>
    public sealed class Signature : Java.Lang.Object
    {
        readonly byte[] bytes;
        public Signature(byte[] signature) { bytes = (byte[])signature.Clone(); }
        /// <summary>Two lowercase hex digits per byte.</summary>
        public string ToCharsString() => Convert.ToHexStringLower(bytes);
    }
}

namespace Android.Content.Res
{
    /// <summary>A single colour for every state.</summary>
    public class ColorStateList : Java.Lang.Object
    {
        ColorStateList(Color color) { DefaultColor = color.ToArgb(); }
        public int DefaultColor { get; }
        public static ColorStateList ValueOf(Color color) => new ColorStateList(color);
        /// <summary>
        /// Only the colour is printed, while Android's ColorStateList text lists its state specs
        /// and colours.
        /// </summary>
        public override string ToString() => new Color(DefaultColor).ToString();
    }

    /// <summary>Values by id from the device's resource table (values/*.xml of the app, or added by the host).</summary>
    public class Resources : Java.Lang.Object
    {
        readonly ResourceTable table;
        internal Resources(ResourceTable table, DisplayMetrics metrics) { this.table = table; DisplayMetrics = metrics; }

        public DisplayMetrics DisplayMetrics { get; }
        public string GetString(int id) => Value<string>(id, "string");
        public string[] GetStringArray(int id) => Value<string[]>(id, "array");
        public int GetInteger(int id) => int.Parse(Value<string>(id, "integer"), System.Globalization.CultureInfo.InvariantCulture);
        public Color GetColor(int id) => Color.ParseColor(Value<string>(id, "color"));
        /// <summary>A drawable is its name; its intrinsic size is 24 dp square.</summary>
        public Drawable GetDrawable(int id)
        {
            string name = table.NameOf(id);
            if (name == null || (table.KindOf(id) != "drawable" && table.KindOf(id) != "mipmap")) throw new NotFoundException("Drawable resource ID #0x" + id.ToString("x"));
            int size = (int)Math.Round(24 * DisplayMetrics.Density);
            return new Drawable(name, size, size);
        }

        T Value<T>(int id, string kind) where T : class
            => table.Get(id, kind) as T ?? throw new NotFoundException(char.ToUpperInvariant(kind[0]) + kind.Substring(1) + " resource ID #0x" + id.ToString("x"));

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}
