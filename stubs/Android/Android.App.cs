// Stands in for Android.App: the Application (the device's app context), Activity (lifecycle driven by the host,
// RunOnUiThread, Finish, permission results, content view) and AlertDialog with its Builder (the host sees the open
// dialog and presses its buttons).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using AndroidHost;

namespace Android.App
{
    public class Application : Context
    {
        public override Context ApplicationContext => this;
    }

    public class Activity : Context
    {
        internal bool Created, Started, Resumed, Destroyed;
        View content;

        public Intent Intent { get; set; }
        public bool IsFinishing { get; private set; }
        public bool IsDestroyed => Destroyed;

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
        internal void PerformStart(bool restart) { if (restart) OnRestart(); Started = true; OnStart(); }
        internal void PerformResume() { Resumed = true; OnResume(); }
        internal void PerformPause() { Resumed = false; OnPause(); }
        internal void PerformStop() { Started = false; OnStop(); }
        internal void PerformDestroy() { Destroyed = true; OnDestroy(); }

        /// <summary>Runs at once on the UI thread, else posts to it.</summary>
        public void RunOnUiThread(Action action) => Device.Require().RunOnUiThread(action);

        /// <summary>Ends the activity (pause, stop, destroy on the UI thread); the one below comes back.</summary>
        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Device.Require().Post(() => Device.Require().FinishActivity(this));
        }

        public void SetContentView(View view) { content = view; Device.Require().Attach(view, this); }
        /// <summary>The root of the window's content (null before SetContentView).</summary>
        internal View ContentView => content;
        public View FindViewById(int id) => content?.FindViewById(id);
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
            public Builder(Context context, int themeResId) : this(context) { }

            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { dialog.Items = items; dialog.ItemsHandler = handler; return this; }
            public Builder SetView(View view) { dialog.View = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Positive, text, handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Negative, text, handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Neutral, text, handler);
            public Builder SetCancelable(bool flag) { cancelable = flag; return this; }

            Builder SetButton(DialogButtonType kind, string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Buttons.RemoveAll(b => b.Kind == kind);
                dialog.Buttons.Add((kind, text, handler));
                dialog.Buttons.Sort((a, b) => Order(a.Kind).CompareTo(Order(b.Kind)));
                return this;
            }

            static int Order(DialogButtonType kind) => kind == DialogButtonType.Negative ? 0 : kind == DialogButtonType.Neutral ? 1 : 2;

            public AlertDialog Create() { dialog.SetCancelable(cancelable); return dialog; }
            public AlertDialog Show() { var d = Create(); d.Show(); return d; }
        }
    }
}
