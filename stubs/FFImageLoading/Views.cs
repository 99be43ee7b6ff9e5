// Stands in for the image loading library's view (FFImageLoading.Views.ImageViewAsync): an ImageView, named in layouts,
// that ImageService loads into like any other.
using Android.Content;
using Android.Util;
using Android.Widget;

namespace FFImageLoading.Views
{
    public class ImageViewAsync : ImageView
    {
        public ImageViewAsync(Context context) : base(context) { }
        public ImageViewAsync(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}
