// Stands in for Android.Text (TextPaint, StaticLayout word-wrapping with the Paint metric: each character is
// TextSize * 0.5 wide, lines break at spaces and at '\n', an over-long word is cut; SpannableString keeping its spans;
// the TextChanged arguments) and Android.Text.Style (ImageSpan, TypefaceSpan and RelativeSizeSpan).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Java.Lang;

namespace Android.Text
{
    public class TextPaint : Paint
    {
    }

    public enum SpanTypes
    {
        InclusiveExclusive = 0x11,
        InclusiveInclusive = 0x12,
        ExclusiveExclusive = 0x21,
        ExclusiveInclusive = 0x22,
    }

    /// <summary>Text with spans; a span outside the text throws as on a device.</summary>
    public class SpannableString : Java.Lang.Object, ICharSequence
    {
        readonly string text;
        readonly List<(Java.Lang.Object What, int Start, int End, SpanTypes Flags)> spans = new();
        public SpannableString(string source) { text = source ?? throw new NullReferenceException(); }

        public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
        {
            if (start < 0 || end < start || end > text.Length)
                throw new IndexOutOfBoundsException($"setSpan ({start} ... {end}) " + (end > text.Length ? $"ends beyond length {text.Length}" : start < 0 ? "starts before 0" : "has end before start"));
            spans.Add((what, start, end, flags));
        }

        public IReadOnlyList<(Java.Lang.Object What, int Start, int End, SpanTypes Flags)> Spans => spans;
        public int Length() => text.Length;
        public char CharAt(int index) => text[index];
        public override string ToString() => text;
    }

    /// <summary>The text after a change: Start where it changed, BeforeCount characters replaced by AfterCount.</summary>
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int beforeCount, int afterCount) { Text = text; Start = start; BeforeCount = beforeCount; AfterCount = afterCount; }
        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }

    public abstract class Layout : Java.Lang.Object
    {
        public enum Alignment { AlignNormal, AlignOpposite, AlignCenter }

        protected Layout(int width) { Width = width; }
        public int Width { get; }
        public abstract int LineCount { get; }
    }

    public class StaticLayout : Layout
    {
        readonly List<string> lines;

        public StaticLayout(string source, TextPaint paint, int width, Alignment align, float spacingmult, float spacingadd, bool includepad) : base(width)
        {
            lines = Wrap(source ?? "", paint.TextSize * 0.5f, width);
        }

        public override int LineCount => lines.Count;
        public string GetLineText(int line) => lines[line];

        /// <summary>Greedy word wrap; a word wider than the line is cut where it no longer fits.</summary>
        internal static List<string> Wrap(string text, float charWidth, int width)
        {
            int perLine = charWidth <= 0 ? int.MaxValue : System.Math.Max(1, (int)System.Math.Floor(width / charWidth + 1e-6));
            var result = new List<string>();
            foreach (string paragraph in text.Split('\n'))
            {
                string line = "";
                foreach (string w in paragraph.Split(' '))
                {
                    string word = w;
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (candidate.Length <= perLine) { line = candidate; continue; }
                    if (line.Length > 0) { result.Add(line); line = ""; }
                    while (word.Length > perLine) { result.Add(word.Substring(0, perLine)); word = word.Substring(perLine); }
                    line = word;
                }
                result.Add(line);
            }
            return result;
        }
    }
}

namespace Android.Text.Style
{
    /// <summary>Shows a drawable resource in text, bottom-aligned by default.</summary>
    public class ImageSpan : Java.Lang.Object
    {
        readonly Context context;
        readonly int resourceId;
        Drawable drawable;

        public ImageSpan(Context context, int resourceId) { this.context = context; this.resourceId = resourceId; }

        /// <summary>The resource drawable, its bounds set to its intrinsic size the first time.</summary>
        public virtual Drawable Drawable
        {
            get
            {
                if (drawable == null)
                {
                    drawable = context.Resources.GetDrawable(resourceId);
                    drawable.SetBounds(0, 0, drawable.IntrinsicWidth, drawable.IntrinsicHeight);
                }
                return drawable;
            }
        }

        /// <summary>Width is the drawable's right edge; the line's ascent grows to the drawable's height above the baseline.</summary>
        public virtual int GetSize(Paint paint, ICharSequence text, int start, int end, Paint.FontMetricsInt fm)
        {
            Rect rect = Drawable.Bounds;
            if (fm != null)
            {
                fm.Ascent = -rect.Bottom;
                fm.Descent = 0;
                fm.Top = fm.Ascent;
                fm.Bottom = 0;
            }
            return rect.Right;
        }

        /// <summary>Draws the drawable with its bottom on the line's bottom.</summary>
        public virtual void Draw(Canvas canvas, ICharSequence text, int start, int end, float x, int top, int y, int bottom, Paint paint)
        {
            Drawable b = Drawable;
            canvas.Save();
            canvas.Translate(x, bottom - b.Bounds.Bottom);
            b.Draw(canvas);
            canvas.Restore();
        }
    }

    public class TypefaceSpan : Java.Lang.Object
    {
        public TypefaceSpan(string family) { Family = family; }
        public TypefaceSpan(Android.OS.Parcel src) { }
        protected TypefaceSpan(nint javaReference, Android.Runtime.JniHandleOwnership transfer) { }
        public string Family { get; }
        public virtual void UpdateDrawState(TextPaint ds) => ds.SetTypeface(Typeface.Create(Family, ds.Typeface?.Style ?? TypefaceStyle.Normal));
        public virtual void UpdateMeasureState(TextPaint paint) => paint.SetTypeface(Typeface.Create(Family, paint.Typeface?.Style ?? TypefaceStyle.Normal));
    }

    public class RelativeSizeSpan : Java.Lang.Object
    {
        public RelativeSizeSpan(float proportion) { SizeChange = proportion; }
        public float SizeChange { get; }
    }
}
