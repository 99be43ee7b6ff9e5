/*
 * An image span that, when built with centered set, lays out and draws its drawable so the image's
 * vertical middle lines up with the middle of the text instead of the baseline; otherwise GetSize
 * and Draw fall straight through to the base ImageSpan. GetSize widens the line's font metrics to
 * hold the drawable around the font's middle, and Draw shifts the canvas to that same middle, so
 * the two center formulas must stay in step.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text.Style;
using Java.Lang;

namespace MAUIUtils.Platforms.Extensions
{
    /// <summary>
    /// An extension of ImageSpan with added functionality of vertically aligning the text to center.
    /// Code and explanation is in the attached link.
    /// </summary>
    /// <see cref="https://stackoverflow.com/a/42168717">Link to the Stack Overflow page</see>
    /// <see cref="https://stackoverflow.com/a/51586166">Link of the solution code</see>
    public class ImageSpanExtension : ImageSpan
    {
        bool Centered { get; set; }

        public ImageSpanExtension(Context context, int resourceId, bool centered) : base(context, resourceId)
        {
            Centered = centered;
        }

        public override int GetSize(Paint paint, ICharSequence text, int start, int end, Paint.FontMetricsInt fm)
        {
            if (!Centered)
            {
                return base.GetSize(paint, text, start, end, fm);
            }

            Rect d = Drawable.Bounds;
            if (fm != null)
            {
                Paint.FontMetricsInt pfm = paint.GetFontMetricsInt();
                int fontHeight = pfm.Descent - pfm.Ascent;
                int drHeight = d.Bottom - d.Top;
                // Metrics are baseline-relative, so with ascent -40 and descent 10, fontHeight is
                // 50 and centerY is -15; a 60-pixel-tall drawable then sets ascent/top to -45 and
                // descent/bottom to 15.
                int centerY = pfm.Ascent + fontHeight / 2;

                fm.Ascent = centerY - drHeight / 2;
                fm.Top = fm.Ascent;
                fm.Bottom = centerY + drHeight / 2;
                fm.Descent = fm.Bottom;
            }
            // The span's horizontal advance is the drawable's right bound, so bounds that start at
            // a nonzero left edge are not subtracted.
            return d.Right;
        }

        public override void Draw(Canvas canvas, ICharSequence text, int start, int end, float x, int top, int y, int bottom, Paint paint)
        {
            if (!Centered)
            {
                base.Draw(canvas, text, start, end, x, top, y, bottom, paint);
                return;
            }

            Drawable b = Drawable;
            canvas.Save();

            Paint.FontMetricsInt pfm = paint.GetFontMetricsInt();
            int fontHeight = pfm.Descent - pfm.Ascent;
            // y is the baseline, so y=100, descent 10 and fontHeight 50 give centerY 85 (baseline
            // plus -15, matching GetSize); a 60-pixel drawable is drawn from transY 55.
            int centerY = y + pfm.Descent - fontHeight / 2;
            int transY = centerY - (b.Bounds.Bottom - b.Bounds.Top) / 2;

            canvas.Translate(x, transY);
            b.Draw(canvas);
            canvas.Restore();
        }
    }
}
