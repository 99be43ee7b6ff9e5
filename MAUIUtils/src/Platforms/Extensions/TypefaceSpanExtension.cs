/*
 * Span that applies a supplied Typeface to both drawing and measuring of its text, not the family
 * name given to the base as empty.
 */
using Android.Graphics;
using Android.Text;
using Android.Text.Style;

namespace MAUIUtils.Platforms.Extensions;

public class TypefaceSpanExtension : TypefaceSpan
{
    Typeface Typeface;
    public TypefaceSpanExtension(Typeface typeface) : base("")
    {
        Typeface = typeface;
    }

    public override void UpdateDrawState(TextPaint ds)
    {
        ds.SetTypeface(Typeface);
    }

    public override void UpdateMeasureState(TextPaint paint)
    {
        paint.SetTypeface(Typeface);
    }
}
