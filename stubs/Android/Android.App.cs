// Stands in for Android.App: the Application (the device's app context), Activity (lifecycle driven by the host,
// RunOnUiThread, Finish, permission results, a window whose content is a view or a layout, focus, inflater), the
// manifest attributes, Service, AlertDialog with its Builder and DatePickerDialog (the host sees the open dialog,
// sets the date and presses its buttons), and notifications (channels, Notify, PendingIntent) that the host reads
// and opens.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidHost;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }

    public class Application : Context
    {
        public override Context ApplicationContext => this;
    }

    /// <summary>A service instance the device creates (OnCreate runs first).</summary>
    public class Service : Context
    {
        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        internal bool Created, Started, Resumed, Destroyed;
        Window window;
        LayoutInflater inflater;

        public Intent Intent { get; set; }
        public bool IsFinishing { get; private set; }
        public bool IsDestroyed => Destroyed;

        /// <summary>
        /// These bases are empty in this stub, and nothing checks that an override calls them.
        /// Android throws SuperNotCalledException when an activity's OnCreate, OnStart, OnRestart,
        /// OnResume, OnPause, OnStop or OnDestroy override does not call through to the base.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        /// <summary>Back with no dialog open; by default finishes the activity.</summary>
        public virtual void OnBackPressed() => Finish();
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        internal void PerformCreate(Bundle state) { Created = true; OnCreate(state); }
        internal void PerformStart(bool restart) { if (restart) OnRestart(); Started = true; OnStart(); DispatchLifecycle(); }
        internal void PerformResume() { Resumed = true; OnResume(); DispatchLifecycle(); }
        internal void PerformPause() { Resumed = false; DispatchLifecycle(); OnPause(); }
        internal void PerformStop() { Started = false; DispatchLifecycle(); OnStop(); }
        internal void PerformDestroy() { Destroyed = true; DispatchLifecycle(); OnDestroy(); }
        /// <summary>Brings the activity's fragments to its state (after its own start/resume, before its pause/stop/destroy).</summary>
        internal virtual void DispatchLifecycle() { }

        /// <summary>Runs at once on the UI thread, else posts to it.</summary>
        public void RunOnUiThread(Action action) => Device.Require().RunOnUiThread(action);

        /// <summary>Ends the activity (pause, stop, destroy on the UI thread); the one below comes back.</summary>
        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Device.Require().Post(() => Device.Require().FinishActivity(this));
        }

        public Window Window => window ??= new Window(this);
        internal Window WindowIfCreated => window;
        public LayoutInflater LayoutInflater => inflater ??= new LayoutInflater(this);
        /// <summary>The focused view of the window, or null.</summary>
        public View CurrentFocus => window?.Focused;

        public void SetContentView(View view)
        {
            Window.ContentParent.RemoveAllViews();
            if (view != null) { view.LayoutParameters ??= new FrameLayout.LayoutParams(-1, -1); Window.ContentParent.AddView(view); }
            Device.Require().Attach(this);
        }

        /// <summary>Inflates the layout into the window's content frame.</summary>
        public void SetContentView(int layoutResID)
        {
            Window.ContentParent.RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, Window.ContentParent, true);
            Device.Require().Attach(this);
        }

        /// <summary>The root of the window's content (null before SetContentView).</summary>
        internal View ContentView => window?.ContentParent.GetChildAt(0);
        public View FindViewById(int id) => Window.DecorView.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context) { Context = context; }
        public Context Context { get; }
        public bool IsShowing { get; private set; }
        internal bool Cancelable { get; private set; } = true;
        public event EventHandler CancelEvent;
        public event EventHandler DismissEvent;

        public void SetCancelable(bool flag) => Cancelable = flag;
        public virtual void Show() { if (IsShowing) return; IsShowing = true; Device.Require().DialogShown(this); }
        public virtual void Dismiss() { if (!IsShowing) return; IsShowing = false; Device.Require().DialogDismissed(this); DismissEvent?.Invoke(this, EventArgs.Empty); }
        public virtual void Cancel() { if (!IsShowing) return; CancelEvent?.Invoke(this, EventArgs.Empty); Dismiss(); }
    }

    public class AlertDialog : Dialog
    {
        internal string Title, Message;
        internal string[] Items;
        internal EventHandler<DialogClickEventArgs> ItemsHandler;
        internal View View;
        /// <summary>Buttons in display order (negative, neutral, positive), each with its handler.</summary>
        internal readonly List<(DialogButtonType Kind, string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons = new();

        protected AlertDialog(Context context) : base(context) { }

        internal void AddButton(DialogButtonType kind, string text, EventHandler<DialogClickEventArgs> handler)
        {
            Buttons.RemoveAll(b => b.Kind == kind);
            Buttons.Add((kind, text, handler));
            Buttons.Sort((a, b) => Order(a.Kind).CompareTo(Order(b.Kind)));
        }

        static int Order(DialogButtonType kind) => kind == DialogButtonType.Negative ? 0 : kind == DialogButtonType.Neutral ? 1 : 2;

        /// <summary>Runs the button's or item's handler and closes the dialog (the host calls this on the UI thread).</summary>
        internal void Click(int which)
        {
            EventHandler<DialogClickEventArgs> handler = which >= 0 ? ItemsHandler : Buttons.Find(b => (int)b.Kind == which).Handler;
            handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog;
            bool cancelable = true;
            public Builder(Context context) { dialog = new AlertDialog(context); }
            /// <summary>
            /// themeResId is ignored in this stub, whereas Android's builder creates the dialog
            /// with that theme.
            /// </summary>
            public Builder(Context context, int themeResId) : this(context) { }

            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { dialog.Items = items; dialog.ItemsHandler = handler; return this; }
            public Builder SetView(View view) { dialog.View = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Positive, text, handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Negative, text, handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Neutral, text, handler);
            public Builder SetCancelable(bool flag) { cancelable = flag; return this; }

            Builder SetButton(DialogButtonType kind, string text, EventHandler<DialogClickEventArgs> handler) { dialog.AddButton(kind, text, handler); return this; }

            /// <summary>
            /// This stub returns the same dialog on every Create or Show, whereas Android's builder
            /// creates a new AlertDialog each time.
            /// </summary>
            public AlertDialog Create() { dialog.SetCancelable(cancelable); return dialog; }
            public AlertDialog Show() { var d = Create(); d.Show(); return d; }
        }
    }

    /// <summary>A date picker with Cancel and OK; OK raises DateSet with the picker's date.</summary>
    public class DatePickerDialog : AlertDialog
    {
        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            DatePicker = new DatePicker(context);
            DatePicker.UpdateDate(year, monthOfYear, dayOfMonth);
            if (callBack != null) DateSet += callBack;
            AddButton(DialogButtonType.Negative, "Cancel", null);
            AddButton(DialogButtonType.Positive, "OK", (s, e) => DateSet?.Invoke(this, new DateSetEventArgs(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth)));
        }

        public DatePicker DatePicker { get; }
        public event EventHandler<DateSetEventArgs> DateSet;

        public class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(DatePicker view, int year, int monthOfYear, int dayOfMonth) { View = view; Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth; }
            public DatePicker View { get; }
            public int Year { get; }
            /// <summary>Zero-based.</summary>
            public int MonthOfYear { get; }
            public int DayOfMonth { get; }
            public DateTime Date => new DateTime(Year, MonthOfYear + 1, DayOfMonth);
        }
    }

    // ---- notifications ------------------------------------------------------------------------------------------------

    public enum NotificationImportance
    {
        Default = 3,
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
        public Android.Net.Uri Sound { get; private set; }
        public Android.Media.AudioAttributes AudioAttributes { get; private set; }
        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { Sound = sound; AudioAttributes = audioAttributes; }
    }

    public class Notification : Java.Lang.Object
    {
        internal Notification() { }
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        /// <summary>The expanded text of a BigTextStyle, else null.</summary>
        public string BigText { get; internal set; }
        public int SmallIcon { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }

        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();
            public Builder(Context context, string channelId) { notification.ChannelId = channelId; }
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetStyle(Style style) { notification.BigText = (style as BigTextStyle)?.Text; return this; }
            public Builder SetSmallIcon(int icon) { notification.SmallIcon = icon; return this; }
            public Notification Build() => notification;
        }

        public abstract class Style : Java.Lang.Object
        {
        }

        public class BigTextStyle : Style
        {
            internal string Text;
            public BigTextStyle BigText(string cs) { Text = cs; return this; }
        }
    }

    /// <summary>
    /// The device's notification service: a channel keeps the settings it was first created with; a notification on
    /// a channel that does not exist is dropped (logged), as from API 26 on; the same id replaces the one posted before.
    /// </summary>
    public sealed class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        readonly List<(int Id, Notification Notification)> posted = new List<(int, Notification)>();
        internal NotificationManager() { }

        /// <summary>
        /// An existing channel is kept unchanged here, whereas Android's CreateNotificationChannel
        /// updates the name and description of a channel with the same id.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { lock (channels) channels.TryAdd(channel.Id, channel); }

        public void Notify(int id, Notification notification)
        {
            // This stub drops the notification whatever the SdkInt. Below API 26, Android ignores
            // the channel id and posts the notification.
            lock (channels)
                if (!channels.ContainsKey(notification.ChannelId ?? ""))
                {
                    Android.Util.Log.Error("NotificationService", $"No Channel found for pkg={Device.Require().Settings.PackageName}, channelId={notification.ChannelId}, id={id}");
                    return;
                }
            lock (posted) { posted.RemoveAll(p => p.Id == id); posted.Add((id, notification)); }
        }

        internal IReadOnlyList<NotificationChannel> Channels { get { lock (channels) return new List<NotificationChannel>(channels.Values); } }
        internal IReadOnlyList<(int Id, Notification Notification)> Posted { get { lock (posted) return posted.ToArray(); } }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x02000000,
        Immutable = 0x04000000,
        UpdateCurrent = 0x08000000,
        OneShot = 0x40000000,
    }

    /// <summary>An intent to start later; a OneShot one can be sent once. From API 31 on it must say Mutable or Immutable.</summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent, PendingIntentFlags flags) { Intent = intent; Flags = flags; }
        internal Intent Intent { get; }
        internal PendingIntentFlags Flags { get; }
        internal bool Sent;

        /// <summary>
        /// requestCode and context are ignored, and every call makes a new PendingIntent. Android
        /// instead returns the existing PendingIntent when the intent and request code match one
        /// already made.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            if (Device.Require().Settings.SdkInt >= 31 && (flags & (PendingIntentFlags.Mutable | PendingIntentFlags.Immutable)) == 0)
                throw new Java.Lang.IllegalArgumentException(Device.Require().Settings.PackageName + ": Targeting S+ (version 31 and above) requires that one of FLAG_IMMUTABLE or FLAG_MUTABLE be specified when creating a PendingIntent.");
            return new PendingIntent(intent, flags);
        }
    }
}
