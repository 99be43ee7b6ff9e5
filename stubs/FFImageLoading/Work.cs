// Stands in for the image loading library's work types (FFImageLoading.Work): the transformation interface, the
// source kind, what a successful load reports, and the scheduled work handed to Finish.
using System.Threading;
using Android.Graphics;

namespace FFImageLoading.Work
{
    public interface ITransformation
    {
        string Key { get; }
        Bitmap Transform(Bitmap sourceBitmap, string path, ImageSource source, bool isPlaceholder, string key);
    }

    public enum ImageSource
    {
        Url,
    }

    public enum LoadingResult
    {
        MemoryCache,
        Internet,
    }

    public sealed class ImageInformation
    {
        internal ImageInformation(string path, int originalWidth, int originalHeight, int currentWidth, int currentHeight)
        {
            Path = path; OriginalWidth = originalWidth; OriginalHeight = originalHeight; CurrentWidth = currentWidth; CurrentHeight = currentHeight;
        }

        public string Path { get; }
        public int OriginalWidth { get; }
        public int OriginalHeight { get; }
        /// <summary>The size after the transformations.</summary>
        public int CurrentWidth { get; }
        public int CurrentHeight { get; }
    }

    public interface IScheduledWork
    {
        bool IsCancelled { get; }
        bool IsCompleted { get; }
        void Cancel();
    }

    internal sealed class ScheduledWork : IScheduledWork
    {
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool completed;

        public bool IsCancelled => cancel.IsCancellationRequested;
        public bool IsCompleted => completed;
        public CancellationToken Token => cancel.Token;
        public void Cancel() { if (!completed) cancel.Cancel(); }
        internal void Complete() => completed = true;
    }
}

namespace FFImageLoading.Transformations
{
    /// <summary>Subclasses override Key and the protected Transform; the default returns the bitmap unchanged.</summary>
    public abstract class TransformationBase : Work.ITransformation
    {
        public abstract string Key { get; }

        Bitmap Work.ITransformation.Transform(Bitmap sourceBitmap, string path, Work.ImageSource source, bool isPlaceholder, string key)
            => Transform(sourceBitmap, path, source, isPlaceholder, key);

        protected virtual Bitmap Transform(Bitmap sourceBitmap, string path, Work.ImageSource source, bool isPlaceholder, string key) => sourceBitmap;
    }
}
