// Stands in for the image loading library's ImageService: LoadUrl builds a task; IntoAsync downloads the URL over HTTP
// (or takes it from the memory cache), checks that the bytes are an image, applies the transformations, sets the
// bitmap into the view on the device's UI thread and calls Success or Error, then Finish. A newer load into the same
// view (or CancelWorkForView) cancels the older one silently; SetPauseWork(true) holds loads back until resumed.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Widget;
using FFImageLoading.Work;

namespace FFImageLoading
{
    public sealed class ImageService
    {
        readonly Dictionary<ImageView, ScheduledWork> byView = new Dictionary<ImageView, ScheduledWork>();
        TaskCompletionSource<bool> resumed = Resumed();

        ImageService() { }

        public static ImageService Instance { get; } = new ImageService();

        internal static HttpClient Http { get; } = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public TaskParameter LoadUrl(string url) => new TaskParameter(this, url);

        /// <summary>Cancels the load still running for the view; it then sets nothing and calls no callback.</summary>
        public void CancelWorkForView(ImageView view)
        {
            lock (byView)
                if (view != null && byView.Remove(view, out var work)) work.Cancel();
        }

        /// <summary>While paused, loads wait before they start downloading.</summary>
        public void SetPauseWork(bool pauseWork)
        {
            lock (byView)
            {
                if (pauseWork && resumed.Task.IsCompleted) resumed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                else if (!pauseWork) resumed.TrySetResult(true);
            }
        }

        internal Task WhenResumed { get { lock (byView) return resumed.Task; } }

        internal void Attach(ImageView view, ScheduledWork work)
        {
            lock (byView)
            {
                if (byView.Remove(view, out var older)) older.Cancel();
                byView[view] = work;
            }
        }

        internal void Detach(ImageView view, ScheduledWork work)
        {
            lock (byView)
                if (byView.TryGetValue(view, out var w) && w == work) byView.Remove(view);
        }

        static TaskCompletionSource<bool> Resumed()
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            tcs.SetResult(true);
            return tcs;
        }
    }
}
