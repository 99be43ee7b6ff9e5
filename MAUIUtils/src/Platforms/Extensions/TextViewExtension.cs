using Android.Text;
using Android.Views;
using Android.Widget;

namespace MAUIUtils.Platforms.Extensions
{
    public static class TextViewExtension
    {

        /// <summary>
        /// Shrinks the text size 1 px at a time until each line of the text fits on one line.
        /// </summary>
        public static void FitText(this TextView textView)
        {
            // Skipped before layout, when the view has no width to wrap against.
            if (textView.Width <= 0 || textView.Height <= 0)
            {
                return;
            }

            string text = textView.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            TextPaint textPaint = textView.Paint;

            StaticLayout staticLayout;

            float originalSize = textPaint.TextSize;

            do
            {
                // The first pass tries the original size; the view's own paint is changed in
                // place.
                textPaint.TextSize = originalSize--;
                staticLayout = new StaticLayout(text, textPaint, textView.Width, Android.Text.Layout.Alignment.AlignNormal, 1, 0, true);
            } while (staticLayout.LineCount > text.Split('\n').Length);
        }
    }
}
