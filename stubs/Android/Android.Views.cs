// Stands in for Android.Views: View (size only after the host or a test lays it out, padding, alpha, enabled,
// visibility, tag, layout parameters, focus, scroll, click, animations that end at once), ViewGroup (children and
// their layout parameters), the parent interface, the tree observer (one per window; a detached tree's observer joins
// the window's when the tree is attached), Window (decor view holding the content frame), LayoutInflater (builds views
// from the app's layout XML through the device), Animations.Animation and InputMethods (the soft keyboard of the device).
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 0x01,
        Left = 0x03,
        Right = 0x05,
        CenterVertical = 0x10,
        Center = 0x11,
        Top = 0x30,
        Bottom = 0x50,
    }

    public interface IViewParent
    {
        IViewParent Parent { get; }
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        /// <summary>Counts changes to the shape of view trees; the device lays the window out again when it moved.</summary>
        internal static int Generation;
        internal static void Changed() => Interlocked.Increment(ref Generation);

        ViewStates visibility = ViewStates.Visible;
        ViewGroup.LayoutParams layoutParameters;
        internal ViewTreeObserver observer;
        /// <summary>Made by the inflater from a layout file.</summary>
        internal bool Inflated;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }

        public Context Context { get; }
        public int Id { get; set; } = NoId;
        public IViewParent Parent { get; internal set; }
        public Java.Lang.Object Tag { get; set; }
        public float Alpha { get; set; } = 1f;
        public bool Activated { get; set; }
        public bool Enabled { get; set; } = true;
        public float Elevation { get; set; }
        public float TranslationZ { get; set; }
        public float CameraDistance { get; private set; }
        public void SetCameraDistance(float distance) => CameraDistance = distance;
        public Drawable Background { get; set; }
        public void SetBackgroundResource(int resid) => Background = resid == 0 ? null : Context.Resources.GetDrawable(resid);

        public ViewStates Visibility
        {
            get => visibility;
            set { if (visibility != value) { visibility = value; Changed(); } }
        }

        public ViewGroup.LayoutParams LayoutParameters
        {
            get => layoutParameters;
            set { layoutParameters = value; Changed(); }
        }

        public int Left { get; private set; }
        public int Top { get; private set; }
        public int Right { get; private set; }
        public int Bottom { get; private set; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;
        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }
        public int ScrollX { get; set; }
        public int ScrollY { get; set; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }

        /// <summary>Gives the view its place and size (there is no layout pass: the host or a test calls this).</summary>
        public void Layout(int l, int t, int r, int b)
        {
            Left = l; Top = t; Right = r; Bottom = b;
            MeasuredWidth = r - l; MeasuredHeight = b - t;
        }

        /// <summary>The topmost ancestor (the window's decor view once attached).</summary>
        internal View Root { get { View v = this; while (v.Parent is View p) v = p; return v; } }
        internal Window Window => (Root as Window.DecorFrame)?.Window;

        /// <summary>The window's observer once attached; before that, one kept by the detached tree's root.</summary>
        public ViewTreeObserver ViewTreeObserver { get { var root = Root; return root.observer ??= new ViewTreeObserver(); } }
        public Android.OS.IBinder WindowToken => Window;

        /// <summary>The part of the screen the window shows: all of it, less the soft keyboard when shown.</summary>
        public void GetWindowVisibleDisplayFrame(Rect outRect)
        {
            var device = AndroidHost.Device.Require();
            outRect.Left = 0; outRect.Top = 0; outRect.Right = device.Settings.WidthPixels; outRect.Bottom = device.Settings.HeightPixels - device.KeyboardHeight;
        }

        public event EventHandler Click;
        /// <summary>Runs the Click handlers; false when there are none.</summary>
        public bool CallOnClick()
        {
            var handlers = Click;
            handlers?.Invoke(this, EventArgs.Empty);
            return handlers != null;
        }

        /// <summary>What a tap does (a compound button toggles first); false when nothing handled it.</summary>
        internal virtual bool PerformClick() => CallOnClick();

        // ---- focus ----
        /// <summary>Whether a tap or RequestFocus focuses the view (text fields, in touch mode).</summary>
        internal virtual bool Focusable => false;
        public bool IsFocused => Window?.Focused == this;
        public event EventHandler<FocusChangeEventArgs> FocusChange;
        internal void OnFocusChanged(bool hasFocus) => FocusChange?.Invoke(this, new FocusChangeEventArgs(hasFocus));

        /// <summary>Focuses a focusable, visible, enabled view of a window; false otherwise.</summary>
        public bool RequestFocus()
        {
            var window = Window;
            if (window == null || !Focusable || !Enabled || Visibility != ViewStates.Visible) return false;
            window.SetFocus(this);
            return true;
        }

        public void ClearFocus() { if (IsFocused) Window.SetFocus(null); }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
            public bool HasFocus { get; }
        }

        // ---- scroll ----
        public event EventHandler<ScrollChangeEventArgs> ScrollChange;

        public void ScrollTo(int x, int y)
        {
            int oldX = ScrollX, oldY = ScrollY;
            if (oldX == x && oldY == y) return;
            ScrollX = x; ScrollY = y;
            ScrollChange?.Invoke(this, new ScrollChangeEventArgs(this, x, y, oldX, oldY));
        }

        public class ScrollChangeEventArgs : EventArgs
        {
            public ScrollChangeEventArgs(View v, int scrollX, int scrollY, int oldScrollX, int oldScrollY) { V = v; ScrollX = scrollX; ScrollY = scrollY; OldScrollX = oldScrollX; OldScrollY = oldScrollY; }
            public View V { get; }
            public int ScrollX { get; }
            public int ScrollY { get; }
            public int OldScrollX { get; }
            public int OldScrollY { get; }
        }

        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);

        public View FindViewById(int id) => id == NoId ? null : FindViewTraversal(id);
        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;
        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;
        /// <summary>The children the screen shows (all of them, but a pager shows only its current page).</summary>
        internal virtual IEnumerable<View> Children => Array.Empty<View>();
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();
        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
        public void AddView(View child) => AddView(child, -1);
        public void AddView(View child, int index)
        {
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.LayoutParameters ??= GenerateLayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            if (index < 0) children.Add(child); else children.Insert(index, child);
            child.Parent = this;
            if (child.observer != null) { ViewTreeObserver.Merge(child.observer); child.observer = null; }
            Changed();
            OnViewAdded(child);
        }
        public void RemoveView(View view) { if (children.Contains(view)) Detach(view); }
        public void RemoveAllViews() { foreach (var c in children.ToArray()) Detach(c); }

        void Detach(View child)
        {
            var window = Window;
            if (window?.Focused is View focused)
                for (View v = focused; v != null; v = v.Parent as View)
                    if (v == child) { window.SetFocus(null); AndroidHost.Device.Current?.HideKeyboard(window); break; }
            children.Remove(child);
            child.Parent = null;
            Changed();
        }

        protected virtual void OnViewAdded(View child) { }

        /// <summary>The layout parameters of this kind of group for a child (LinearLayout, FrameLayout… have their own).</summary>
        internal virtual LayoutParams GenerateLayoutParams(int width, int height) => new MarginLayoutParams(width, height);

        internal override View FindViewTraversal(int id)
        {
            if (Id == id) return this;
            foreach (var c in children) { var v = c.FindViewTraversal(id); if (v != null) return v; }
            return null;
        }
        internal override IEnumerable<View> Children => children.ToArray();
        IViewParent IViewParent.Parent => Parent;

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }
    }

    /// <summary>GlobalLayout is raised after the device lays the window out again (the tree or the keyboard changed).</summary>
    public sealed class ViewTreeObserver : Java.Lang.Object
    {
        internal ViewTreeObserver() { }
        public event EventHandler GlobalLayout;
        internal void Merge(ViewTreeObserver other) => GlobalLayout += other.GlobalLayout;
        internal void DispatchOnGlobalLayout() => GlobalLayout?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>An activity's window: the decor view holds the content frame (id Android.Resource.Id.Content) and tracks focus.</summary>
    public sealed class Window : Java.Lang.Object, Android.OS.IBinder
    {
        internal Window(Context context)
        {
            Decor = new DecorFrame(context, this);
            ContentParent = new Android.Widget.FrameLayout(context) { Id = Android.Resource.Id.Content };
            Decor.AddView(ContentParent);
        }

        internal DecorFrame Decor { get; }
        public View DecorView => Decor;
        internal ViewGroup ContentParent { get; }
        internal View Focused { get; private set; }
        /// <summary>The tree generation of the last layout pass (the device compares it with View.Generation).</summary>
        internal int LaidOut = -1;

        internal void SetFocus(View view)
        {
            var old = Focused;
            if (old == view) return;
            Focused = view;
            old?.OnFocusChanged(false);
            view?.OnFocusChanged(true);
        }

        /// <summary>The decor, the content frame and the content fill the given size.</summary>
        internal void Layout(int width, int height)
        {
            Decor.Layout(0, 0, width, height);
            ContentParent.Layout(0, 0, width, height);
            ContentParent.GetChildAt(0)?.Layout(0, 0, width, height);
        }

        internal sealed class DecorFrame : Android.Widget.FrameLayout
        {
            public DecorFrame(Context context, Window window) : base(context) { Window = window; }
            internal new Window Window { get; }
        }
    }

    /// <summary>Builds view trees from the app's layout files (Resources/layout/&lt;name&gt;.xml).</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        internal LayoutInflater(Context context) { Context = context; }
        public Context Context { get; }

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        /// <summary>With a root, the top view gets the root's kind of layout parameters; attached, the root is returned.</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => AndroidHost.Layouts.Inflate(Context, resource, root, attachToRoot);
    }

    public class InflateException : Exception
    {
        public InflateException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>The animation ends at once: each property is set when asked for.</summary>
    public class ViewPropertyAnimator : Java.Lang.Object
    {
        readonly View view;
        internal ViewPropertyAnimator(View view) { this.view = view; }
        public ViewPropertyAnimator Alpha(float value) { view.Alpha = value; return this; }
        public ViewPropertyAnimator SetDuration(long duration) => this;
    }
}

namespace Android.Views.Animations
{
    /// <summary>Only named as the type fragments return from OnCreateAnimation.</summary>
    public abstract class Animation : Java.Lang.Object
    {
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags
    {
        None = 0,
    }

    public enum ImeAction
    {
        Next = 5,
        Done = 6,
    }

    /// <summary>The device's soft keyboard: shown when the host focuses a text field, hidden here or by back.</summary>
    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal InputMethodManager() { }

        /// <summary>Hides the keyboard when the token is the window of the activity on top; true when it was shown.</summary>
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags)
            => windowToken != null && AndroidHost.Device.Require().HideKeyboard(windowToken as Window);
    }
}
