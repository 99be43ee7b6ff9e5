// Stands in for Android.Widget: TextView (text raising TextChanged, hint, colour, typeface, gravity, editor actions,
// text size, line count through a StaticLayout over its width), Button, EditText (focusable, selection), ImageView
// (remembers what it shows and its tint) and ImageButton, CompoundButton/CheckBox/RadioButton and RadioGroup (one
// checked radio), ProgressBar, the layouts (Linear, Frame, Relative, ScrollView, HorizontalScrollView) with their
// layout parameters, DatePicker, and AbsListView's scroll state.
using System;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    /// <summary>
    /// Widgets are kept in memory and never drawn. Text views hold their text and raise TextChanged
    /// when the text is replaced or a key is typed. Compound buttons toggle on a tap and report to
    /// a parent RadioGroup, which unchecks the radio that was checked before. The layouts differ
    /// from ViewGroup mainly in the layout parameters they give children added without any.
    /// </summary>
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public class TextView : View
    {
        public TextView(Context context) : this(context, null) { }
        public TextView(Context context, IAttributeSet attrs) : this(context, attrs, 0) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Paint.TextSize = 14 * ScaledDensity;
        }

        string text = "";
        /// <summary>Setting it raises TextChanged (the whole text replaced), as setText does.</summary>
        public string Text { get => text; set => Replace(value ?? ""); }
        public string Hint { get; set; }
        public TextPaint Paint { get; } = new TextPaint();
        /// <summary>Read in pixels; set in scaled pixels (sp), as on a device.</summary>
        public float TextSize { get => Paint.TextSize; set => Paint.TextSize = value * ScaledDensity; }
        /// <summary>0 until the view has a width, then the lines of a StaticLayout over the width less the padding.</summary>
        public int LineCount => Width <= 0 ? 0 : new StaticLayout(Text, Paint, Math.Max(0, Width - PaddingLeft - PaddingRight), Android.Text.Layout.Alignment.AlignNormal, 1, 0, true).LineCount;
        public Typeface Typeface { get => Paint.Typeface; set => Paint.Typeface = value; }
        public int CurrentTextColor { get; private set; } = unchecked((int)0xFF000000);
        public GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Left;

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        public void SetText(Java.Lang.ICharSequence text, BufferType type) => Replace(text?.ToString() ?? "");
        public void SetTextColor(Color color) => CurrentTextColor = color.ToArgb();
        public void SetTypeface(Typeface tf, TypefaceStyle style) => Typeface = Typeface.Create(tf, style);

        public void SetTextSize(ComplexUnitType unit, float size)
        {
            var metrics = AndroidHost.Device.Current?.Resources.DisplayMetrics;
            Paint.TextSize = unit switch
            {
                ComplexUnitType.Dip => size * (metrics?.Density ?? 1f),
                ComplexUnitType.Sp => size * (metrics?.ScaledDensity ?? 1f),
                _ => size,
            };
        }

        void Replace(string value)
        {
            string old = text;
            text = value;
            OnTextReplaced();
            TextChanged?.Invoke(this, new TextChangedEventArgs(value, 0, old.Length, value.Length));
        }

        /// <summary>A key typed: the character goes in at the cursor (TextChanged with one character added there).</summary>
        internal void Insert(char c)
        {
            int at = Math.Min(Cursor, text.Length);
            text = text.Insert(at, c.ToString());
            Cursor = at + 1;
            TextChanged?.Invoke(this, new TextChangedEventArgs(text, at, 0, 1));
        }

        internal virtual int Cursor { get => text.Length; set { } }
        internal virtual void OnTextReplaced() { }

        /// <summary>The host's editor action (the keyboard's action key); true when a handler handled it.</summary>
        internal bool OnEditorAction(ImeAction action)
        {
            var args = new EditorActionEventArgs(action, true);
            var handlers = EditorAction;
            if (handlers == null) return false;
            handlers(this, args);
            return args.Handled;
        }

        float ScaledDensity => AndroidHost.Device.Current?.Resources.DisplayMetrics.ScaledDensity ?? 1f;

        public enum BufferType { Normal, Spannable, Editable }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(ImeAction actionId, bool handled) { ActionId = actionId; Handled = handled; }
            public ImeAction ActionId { get; }
            public bool Handled { get; set; }
        }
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

        internal override bool Focusable => true;
        /// <summary>The cursor; replacing the text puts it back at 0, as on a device.</summary>
        public int SelectionStart { get; private set; }

        public void SetSelection(int index)
        {
            if (index < 0 || index > Text.Length) throw new Java.Lang.IndexOutOfBoundsException($"setSpan ({index} ... {index}) ends beyond length {Text.Length}");
            SelectionStart = index;
        }

        internal override int Cursor { get => SelectionStart; set => SelectionStart = value; }
        internal override void OnTextReplaced() => SelectionStart = 0;
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        /// <summary>What the view shows: a resource drawable, a bitmap, or null.</summary>
        public Drawable Drawable { get; private set; }
        public void SetImageBitmap(Bitmap bm) => Drawable = bm == null ? null : new BitmapDrawable(bm);
        public void SetImageResource(int resId) => Drawable = resId == 0 ? null : Context.Resources.GetDrawable(resId);

        public ColorStateList ImageTintList { get; set; }
        public ColorFilter ColorFilter { get; private set; }
        /// <summary>As the platform does, a plain colour tints with SrcAtop.</summary>
        public void SetColorFilter(Color color) => ColorFilter = new PorterDuffColorFilter(color, PorterDuff.Mode.SrcAtop);

        ScaleType scaleType = ScaleType.FitCenter;
        public void SetScaleType(ScaleType scaleType) => this.scaleType = scaleType;
        public ScaleType GetScaleType() => scaleType;

        /// <summary>The tint the screen shows: the tint list, else the view's filter, else the drawable's.</summary>
        internal string Tint => ImageTintList?.ToString() ?? (ColorFilter as PorterDuffColorFilter)?.Color.ToString() ?? (Drawable?.ColorFilter as PorterDuffColorFilter)?.Color.ToString();

        public sealed class ScaleType : Java.Lang.Object
        {
            readonly string name;
            ScaleType(string name) { this.name = name; }
            /// <summary>
            /// Only this one scale type exists here, unlike Android, which also has types such as
            /// Center, CenterCrop and FitXY.
            /// </summary>
            public static ScaleType FitCenter { get; } = new ScaleType("FIT_CENTER");
            public override string ToString() => name;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    /// <summary>A tap toggles it, then runs the Click handlers; CheckedChange is raised only when the state changes.</summary>
    public class CompoundButton : Button
    {
        bool isChecked;
        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                OnCheckedChangedForGroup();
            }
        }

        public virtual void Toggle() => Checked = !Checked;
        internal virtual void OnCheckedChangedForGroup() { }
        internal override bool PerformClick() { Toggle(); CallOnClick(); return true; }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    /// <summary>A tap only checks it; its group then unchecks the one checked before.</summary>
    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public override void Toggle() { if (!Checked) Checked = true; }
        internal override void OnCheckedChangedForGroup() => (Parent as RadioGroup)?.ChildCheckedChanged(this);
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

        public Orientation Orientation { get; set; } = Orientation.Horizontal;
        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }
    }

    /// <summary>Keeps the id of its checked radio button; checking another radio unchecks it and raises CheckedChange.</summary>
    public class RadioGroup : LinearLayout
    {
        bool protect;
        public RadioGroup(Context context) : base(context) { Orientation = Orientation.Vertical; }
        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs) { Orientation = Orientation.Vertical; }

        public int CheckedRadioButtonId { get; private set; } = NoId;
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        protected override void OnViewAdded(View child)
        {
            if (child is RadioButton { Checked: true } radio) ChildCheckedChanged(radio);
        }

        internal void ChildCheckedChanged(RadioButton radio)
        {
            if (protect) return;
            protect = true;
            if (CheckedRadioButtonId != NoId && CheckedRadioButtonId != radio.Id && FindViewById(CheckedRadioButtonId) is RadioButton old) old.Checked = false;
            protect = false;
            // A radio added without an id keeps NoId, so checking it records NoId here, unlike
            // Android, which gives such a child a generated id when it is added.
            CheckedRadioButtonId = radio.Id;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(this, radio.Id));
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(RadioGroup group, int checkedId) { Group = group; CheckedId = checkedId; }
            public RadioGroup Group { get; }
            public int CheckedId { get; }
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }
    }

    /// <summary>
    /// A child added without parameters gets plain MarginLayoutParams here, unlike Android, which
    /// gives it RelativeLayout.LayoutParams.
    /// </summary>
    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    /// <summary>
    /// A second child is accepted here, unlike Android, which throws IllegalStateException because
    /// a scroll view hosts only one direct child.
    /// </summary>
    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    /// <summary>
    /// A second child is accepted here, unlike Android, which throws IllegalStateException because
    /// a horizontal scroll view hosts only one direct child.
    /// </summary>
    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context) : base(context) { }
        public HorizontalScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    /// <summary>A date; one past MaxDate is clamped to it, as the picker does.</summary>
    public class DatePicker : FrameLayout
    {
        DateTime date = DateTime.Today;
        public DatePicker(Context context) : base(context) { }

        /// <summary>Milliseconds since 1970 (local time of the device).</summary>
        public long MaxDate { get; set; } = long.MaxValue;
        public int Year => date.Year;
        /// <summary>Zero-based.</summary>
        public int Month => date.Month - 1;
        public int DayOfMonth => date.Day;

        /// <summary>
        /// The date is clamped only against MaxDate, and with the default MaxDate nothing is
        /// clamped. Android also clamps to a minimum date, and its default maximum is the end of
        /// 2100.
        /// </summary>
        public void UpdateDate(int year, int month, int dayOfMonth)
        {
            var wanted = new DateTime(year, month + 1, dayOfMonth);
            double ms = (wanted - new DateTime(1970, 1, 1)).TotalMilliseconds;
            if (ms > MaxDate) wanted = new DateTime(1970, 1, 1).AddMilliseconds(MaxDate).Date;
            date = wanted;
        }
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
