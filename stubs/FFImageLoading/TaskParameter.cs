// Stands in for the image loading library's task parameters (FFImageLoading.Work): the fluent load of one URL with its
// callbacks and transformations, Preload (into the memory cache) and IntoAsync (into an ImageView).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Widget;
using FFImageLoading.Cache;

namespace FFImageLoading.Work
{
    public sealed class TaskParameter
    {
        readonly ImageService service;
        readonly List<ITransformation> transformations = new List<ITransformation>();
        Action<ImageInformation, LoadingResult> onSuccess;
        Action<Exception> onError;
        Action<IScheduledWork> onFinish;

        internal TaskParameter(ImageService service, string path) { this.service = service; Path = path; }

        public string Path { get; }
        /// <summary>Kept only: animations on the device stand-in end at once, so a fade shows the image fully.</summary>
        public bool FadeAnimationEnabled { get; private set; }

        public TaskParameter FadeAnimation(bool enabled) { FadeAnimationEnabled = enabled; return this; }
        public TaskParameter Success(Action<ImageInformation, LoadingResult> action) { onSuccess += action; return this; }
        public TaskParameter Error(Action<Exception> action) { onError += action; return this; }
        public TaskParameter Finish(Action<IScheduledWork> action) { onFinish += action; return this; }
        public TaskParameter Transform(ITransformation transformation) { if (transformation != null) transformations.Add(transformation); return this; }

        /// <summary>Downloads into the memory cache without a view (callbacks still run).</summary>
        public void Preload() => _ = Run(null);

        /// <summary>Completes when the image is set and the callbacks have run; load errors go to Error, not to the task.</summary>
        public Task IntoAsync(ImageView imageView) => Run(imageView ?? throw new ArgumentNullException(nameof(imageView)));

        async Task Run(ImageView view)
        {
            var work = new ScheduledWork();
            var device = AndroidHost.Device.Current;
            bool counted = false;
            if (view != null) service.Attach(view, work);
            try
            {
                Bitmap bitmap = null;
                ImageInformation info = null;
                var result = LoadingResult.MemoryCache;
                Exception error = null;
                try
                {
                    await service.WhenResumed.WaitAsync(work.Token).ConfigureAwait(false);
                    // From here until the callbacks the load is the app's work, which the device waits for.
                    device?.BeginWork();
                    counted = true;
                    if (!ImageCache.Instance.TryGet(Path, out Bitmap original))
                    {
                        byte[] bytes = await ImageService.Http.GetByteArrayAsync(Path, work.Token).ConfigureAwait(false);
                        original = ImageDecoder.Decode(bytes, Path);
                        ImageCache.Instance.Add(Path, original);
                        result = LoadingResult.Internet;
                    }
                    bitmap = original;
                    foreach (var t in transformations) bitmap = t.Transform(bitmap, Path, ImageSource.Url, false, Path);
                    info = new ImageInformation(Path, original.Width, original.Height, bitmap.Width, bitmap.Height);
                }
                catch (Exception ex)
                {
                    if (work.IsCancelled) return;
                    error = ex;
                }
                OnUiThread(() =>
                {
                    if (work.IsCancelled) return;
                    work.Complete();
                    if (error == null) { view?.SetImageBitmap(bitmap); onSuccess?.Invoke(info, result); }
                    else onError?.Invoke(error);
                    onFinish?.Invoke(work);
                });
            }
            finally
            {
                if (view != null) service.Detach(view, work);
                if (counted) device?.EndWork();
            }
        }

        static void OnUiThread(Action action)
        {
            var device = AndroidHost.Device.Current;
            if (device == null) action(); else device.Invoke(action);
        }
    }
}
