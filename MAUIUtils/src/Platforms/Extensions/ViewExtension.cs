/*
 * Converts a view's scroll position into the index of the page it shows, treating the content as a
 * grid of pages each the size of the view.
 */
using Android.Graphics;
using Android.Text;
using Android.Views;

namespace MAUIUtils.Platforms.Extensions
{
    public static class ViewExtension
    {
        public static Android.Graphics.Point GetCurrentPage(this Android.Views.View view, Android.Graphics.Point scrollOffset = null)
        {
            if (view == null)
            {
                return null;
            }

            var pageWidth = (double)view.Width;
            var pageHeight = (double)view.Height;

            double scrollX = view.ScrollX;
            double scrollY = view.ScrollY;


            if (scrollOffset != null)
            {
                scrollX -= scrollOffset.X;
                scrollY -= scrollOffset.Y;
            }

            // Rounds half away from zero, so with width 1000 and ScrollX 1500 the column is 2; any
            // scrollOffset is subtracted before this.
            int colPosition = (int)Math.Round(scrollX / pageWidth, MidpointRounding.AwayFromZero);
            int rowPosition = (int)Math.Round(scrollY / pageHeight, MidpointRounding.AwayFromZero);

            return new Android.Graphics.Point(colPosition, rowPosition);
        }
    }
}
