// Stands in for Android.Widget: TextView (text, paint, text size, line count through a StaticLayout over its width),
// Button, EditText, ImageView (remembers what it shows), ProgressBar, LinearLayout, and AbsListView's scroll state.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        public TextView(Context context) : this(context, null) { }
        public TextView(Context context, IAttributeSet attrs) : this(context, attrs, 0) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Paint.TextSize = 14 * ScaledDensity;
        }

        string text = "";
        public string Text { get => text; set => text = value ?? ""; }
        public TextPaint Paint { get; } = new TextPaint();
        /// <summary>Read in pixels; set in scaled pixels (sp), as on a device.</summary>
        public float TextSize { get => Paint.TextSize; set => Paint.TextSize = value * ScaledDensity; }
        /// <summary>0 until the view has a width, then the lines of a StaticLayout over the width less the padding.</summary>
        public int LineCount => Width <= 0 ? 0 : new StaticLayout(Text, Paint, Math.Max(0, Width - PaddingLeft - PaddingRight), Android.Text.Layout.Alignment.AlignNormal, 1, 0, true).LineCount;

        float ScaledDensity => AndroidHost.Device.Current?.Resources.DisplayMetrics.ScaledDensity ?? 1f;
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        /// <summary>What the view shows: a resource drawable, a bitmap, or null.</summary>
        public Drawable Drawable { get; private set; }
        public void SetImageBitmap(Bitmap bm) => Drawable = bm == null ? null : new BitmapDrawable(bm);
        public void SetImageResource(int resId) => Drawable = resId == 0 ? null : Context.Resources.GetDrawable(resId);
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        public bool Indeterminate { get; set; }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public enum ScrollState
    {
        Idle = 0,
        TouchScroll = 1,
        Fling = 2,
    }

    public class AbsListView : ViewGroup
    {
        public AbsListView(Context context) : base(context) { }

        public class ScrollStateChangedEventArgs : EventArgs
        {
            public ScrollStateChangedEventArgs(AbsListView view, ScrollState scrollState) { View = view; ScrollState = scrollState; }
            public AbsListView View { get; }
            public ScrollState ScrollState { get; }
        }
    }
}
