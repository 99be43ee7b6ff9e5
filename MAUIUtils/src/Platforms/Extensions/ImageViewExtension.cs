/*
 * Loads remote images into Android ImageViews through FFImageLoading's ImageService, building each
 * request URL from an image path, a scale mode and a pixel size. LoadImage cancels earlier work
 * for the view, can clear it on the UI thread, waits for layout, scales the measured size by
 * screen density and then loads with success, error and finish callbacks. The view's Tag holds the
 * requested URL, so a result that no longer matches it is replaced by the placeholder.
 * PreloadImages warms the cache with URLs built the same way, ScrollStateChange pauses loading
 * while a list scrolls, and RoundedTransformation draws a bitmap with rounded corners.
 */
using System.Diagnostics;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Transformations;
using FFImageLoading.Work;
using Java.Util;
using Logging;
using MAUIUtils.Platforms.Utils;

namespace MAUIUtils.Platforms.Extensions
{

    public static class ImageViewExtension
    {
        public const string ImageScaleFit = "c_fit";
        public const string ImageScaleFitHeight = "c_fit::HEIGHT";
        public const string ImageScaleFill = "c_fill";

        /// <summary>
        /// The baseUrl argument is either a full http or https URL, which is returned unchanged, or
        /// a relative image path, which is appended to the fixed upload URL after a size segment;
        /// for example, a path "a/b.jpg" with scale fill at 300x200 gives
        /// ".../c_fill,w_300,h_200/q_auto,f_auto/a/b.jpg".
        /// </summary>
        private static string GetImageUrl(string baseUrl, string scaleType, int width, int height)
        {
            if (baseUrl.Contains("http://") || baseUrl.Contains("https://"))
            {
                //External url
                return baseUrl;
            }
            else
            {
                // The fit-height mode sends only the height, as "c_fit,h_N", so the width is left
                // to the image's aspect ratio.
                if (scaleType == ImageScaleFitHeight)
                {
                    return "https://res.cloudinary.com/example-cloud/image/upload/" + ImageScaleFit + ",h_" + height + "/q_auto,f_auto/" + baseUrl;
                }
                else
                {
                    // A null, empty or blank scale falls back to fill.
                    if (string.IsNullOrWhiteSpace(scaleType))
                    {
                        scaleType = ImageScaleFill;
                    }

                    return "https://res.cloudinary.com/example-cloud/image/upload/" + scaleType + ",w_" + width + ",h_" + height + "/q_auto,f_auto/" + baseUrl;
                }

            }
        }

        /// <summary>
        /// Fire-and-forget: the caller gets no task, and a null sequence does nothing.
        /// </summary>
        public static async void PreloadImages(IEnumerable<string> images, string imageScale, int width, int height)
        {
            if (images == null)
            {
                return;
            }
            await Task.Yield();
            // Converts sizes the same way LoadImage does; with a density of 2 the divisor is 1.5,
            // so 300 becomes 200.
            width = (int)(width / (ScreenUtils.ScreenDensity * 0.75));
            height = (int)(height / (ScreenUtils.ScreenDensity * 0.75));

            foreach (var image in images)
            {
                string imageUrl = GetImageUrl(image, imageScale, width, height);

                // Preload only warms the image service cache for this URL and binds nothing to a
                // view.
                ImageService.Instance.LoadUrl(imageUrl).Preload();


            }
        }

        public static async void LoadImage(this ImageView imageView, Android.App.Activity context, string imagePath, string imageScale = ImageScaleFill, bool detectCollisions = true, EventHandler onSuccessCallback = null, EventHandler onErrorCallback = null, bool fadeIn = true, int? placeholder = null, ITransformation transformation = null, bool clearView = true, bool fadeAnimation = false, int? desiredWidth = null, int? desiredHeight = null, EventHandler onFinishCallback = null)
        {
            var route = "ImageViewExtension->LoadImage";
            // Yielding lets the caller go on before any cancelling, clearing or waiting below
            // happens.
            await Task.Yield();

            if (imageView == null)
            {
                return;
            }

            // Cancels any pending load for this view, so a request for an earlier path cannot
            // finish into it later.
            ImageService.Instance.CancelWorkForView(imageView);

            if (clearView)
            {
                // Clearing runs on the UI thread and is skipped when no activity is given; with
                // fadeIn the view stays transparent until the success callback fades it back in.
                context?.RunOnUiThread(() =>
                {

                    if (placeholder == null)
                    {
                        imageView.SetImageBitmap(null);
                    }
                    else
                    {
                        imageView.SetImageResource((int)placeholder);
                    }

                    if (fadeIn)
                    {
                        imageView.Alpha = 0;
                    }
                });


            }


            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return;
            }
            //If image view is not initialized, try it 10 times with an interval of 100 ms
            int tryCount = 10;
            // Waits up to ten times 100 ms, about one second, for the view to get a layout size.
            while ((imageView.Width == 0 || imageView.Height == 0) && tryCount-- > 0)
                await Task.Delay(100);

            // Still without a size after the waits.
            if (imageView.Width == 0 || imageView.Height == 0)
            {
                return;
            }

            // Explicit desired sizes take the place of the measured ones, but padding is still
            // subtracted from them.
            int parentWidth = desiredWidth ?? imageView.MeasuredWidth;
            int parentHeight = desiredHeight ?? imageView.MeasuredHeight;

            //Remove padding, because image view content perceived size will be less than measured size

            int horizPadding = imageView.PaddingLeft + imageView.PaddingRight;
            int verticalPadding = imageView.PaddingTop + imageView.PaddingBottom;
            parentWidth -= horizPadding;
            parentHeight -= verticalPadding;

            // For equal sizes this gives the same value as PreloadImages, so preloaded and loaded
            // URLs match unless the minimum-size step below changes them.
            parentWidth = (int)(parentWidth / (ScreenUtils.ScreenDensity * 0.75));
            parentHeight = (int)(parentHeight / (ScreenUtils.ScreenDensity * 0.75));

            // When both sides are under 200, both are scaled so the larger becomes 200: 100x50 has
            // a ratio of 2 and becomes 200x100.
            if (parentWidth < 200 && parentHeight < 200)
            {
                var resizeRatio = 200 / (double)Math.Max(parentWidth, parentHeight);
                parentWidth = (int)(parentWidth * resizeRatio);
                parentHeight = (int)(parentHeight * resizeRatio);
            }


            string imageUrl = GetImageUrl(imagePath, imageScale, parentWidth, parentHeight);


            try
            {

                // A numeric tag is kept as it stands; otherwise the tag is set to this URL for the
                // collision check.
                if (imageView.Tag == null || (!int.TryParse(imageView.Tag.ToString(), out var _) && !long.TryParse(imageView.Tag.ToString(), out var _)))
                    imageView.Tag = imageUrl;
                // Builds the request; the success, error and finish handlers run when the load
                // completes, not here.
                var taskParameter = ImageService.Instance.LoadUrl(imageUrl).FadeAnimation(fadeAnimation).Success((imageInformation, loadingResult) =>
                {
                    onSuccessCallback?.Invoke(null, EventArgs.Empty);
                    //When "detectCollisions" is true and image has a tag and tag is invalid then revert the view to the placeholder
                    if (imageView.Tag != null && !long.TryParse(imageView.Tag.ToString(), out var parsed) && detectCollisions)
                    {
                        string tagString = (string)imageView.Tag;
                        // The view is reverted when its tag is now empty or is not part of this
                        // request's URL, which happens when the view was given a different URL
                        // after this load began.
                        if (tagString == "" || !imageUrl.Contains(tagString))
                        {
                            Log.WriteLine(TraceLevel.Verbose, "#ImageViewAsync % Collision detected, reverting to placeholder", route);

                            if (placeholder == null)
                                imageView.SetImageBitmap(null);
                            else
                                imageView.SetImageResource((int)placeholder);

                            return;
                        }
                    }



                    // Restores the alpha that clearing set to 0, over 500 ms.
                    if (fadeIn)
                    {
                        imageView.Animate().Alpha(1).SetDuration(500);
                    }
                }).Error(exception =>
                {
                    // The exception is not passed on; the callback gets only a null sender and
                    // empty arguments.
                    onErrorCallback?.Invoke(null, EventArgs.Empty);
                })
                .Finish(args =>
                {
                    // Numeric tags are left as they are; any other tag is reset to empty once
                    // loading ends.
                    if (imageView.Tag != null && !int.TryParse(imageView.Tag.ToString(), out var _) && !long.TryParse(imageView.Tag.ToString(), out var _))
                        imageView.Tag = "";

                    onFinishCallback?.Invoke(imageView, EventArgs.Empty);
                });



                if (transformation != null)
                {
                    if (transformation is RoundedTransformation roundedTransformation)
                    {
                        // Stores the view's measured size, not the padding-adjusted request size,
                        // on the rounded transformation.
                        roundedTransformation.DesiredWidth = imageView.MeasuredWidth;
                        roundedTransformation.DesiredHeight = imageView.MeasuredHeight;
                    }
                    taskParameter = taskParameter.Transform(transformation);
                }

                // Errors from the load are caught below and logged with the URL.
                await taskParameter.IntoAsync(imageView);

            }
            catch (System.Exception e)
            {
                Log.WriteLine(TraceLevel.Warning, "Failed to download image: " + imageUrl + " >> " + e.Message, route);
            }

        }

        //Often FlickerView (List view ext) can use our async methods. In those cases when free scrolling has been stopped we should rerun image service to update images on screen, and when scrolling is started we can pause image service to redraw items
        public static void ScrollStateChange(object sender, AbsListView.ScrollStateChangedEventArgs args)
        {
            // Pauses loading while the list scrolls or flings and resumes it once the state
            // returns to Idle.
            ImageService.Instance.SetPauseWork(args.ScrollState != ScrollState.Idle);
        }

        public class RoundedTransformation : TransformationBase
        {
            string _key;

            /// <summary>
            /// Returns the key from the most recent Transform call and is null before the first.
            /// </summary>
            public override string Key => _key;
            public float Radius { get; }

            public double? DesiredWidth;

            public double? DesiredHeight;
            public RoundedTransformation()
            {
                // Base radius from ScreenUtils.GetPixels(5), scaled per bitmap in Transform.
                Radius = (float)ScreenUtils.GetPixels(5d);
            }

            protected override Bitmap Transform(Bitmap sourceBitmap, string path, FFImageLoading.Work.ImageSource source, bool isPlaceholder, string key)
            {
                _key = key;

                // The output is twice the source size on each side.
                double width = sourceBitmap.Width * 2;
                double height = sourceBitmap.Height * 2;
                var radius = Radius;

                if (radius == 0f)
                {
                    // A radius of zero gives half the shorter side, which rounds the short edges
                    // fully.
                    radius = (float)Math.Min(width, height) / 2;
                }
                else
                {
                    // Scales the radius with the average side: a 100x100 source becomes 200x200,
                    // so the radius is Radius * 200 / 500.
                    radius = (float)(radius * ((width + height) / 2f) / 500);
                }

                var output = Bitmap.CreateBitmap((int)width, (int)height, Bitmap.Config.Argb8888);

                output.HasAlpha = true;

                using (var canvas = new Canvas(output))
                using (var paint = new Android.Graphics.Paint())
                using (var scaled = Bitmap.CreateScaledBitmap(sourceBitmap, (int)width, (int)height, false))
                using (var shader = new BitmapShader(scaled, Shader.TileMode.Clamp, Shader.TileMode.Clamp))
                {
                    // The shader paints the scaled bitmap, clamped at its edges, into the rounded
                    // rectangle, so the pixels outside the corners stay transparent.
                    paint.SetShader(shader);
                    paint.AntiAlias = true;

                    var rectF = new Android.Graphics.RectF(0f, 0f, output.Width, output.Height);
                    canvas.DrawRoundRect(rectF, radius, radius, paint);
                    return output;
                }
            }
        }
    }
}
