// Stands in for the image loading library's memory cache (FFImageLoading.Cache) and its decoder: the bytes must be a
// PNG or GIF (size read from the header) or a JPEG or WebP (a default 100x100), else the load fails; the result is a
// device stand-in Bitmap of that size whose origin is the URL.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Android.Graphics;

namespace FFImageLoading.Cache
{
    /// <summary>Decoded images by URL; emptied when it reaches 200 entries.</summary>
    public sealed class ImageCache
    {
        const int Capacity = 200;
        readonly ConcurrentDictionary<string, Bitmap> images = new ConcurrentDictionary<string, Bitmap>();

        ImageCache() { }

        public static ImageCache Instance { get; } = new ImageCache();

        public void Clear() => images.Clear();

        internal bool TryGet(string key, out Bitmap bitmap) => images.TryGetValue(key, out bitmap);

        internal void Add(string key, Bitmap bitmap)
        {
            if (images.Count >= Capacity) images.Clear();
            images[key] = bitmap;
        }
    }
}

namespace FFImageLoading
{
    internal static class ImageDecoder
    {
        const int DefaultSize = 100;

        internal static Bitmap Decode(byte[] bytes, string origin)
        {
            (int width, int height) = Size(bytes);
            if (width <= 0 || height <= 0) throw new InvalidDataException("The image has no size: " + origin);
            var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            bitmap.Origin = origin;
            return bitmap;
        }

        static (int, int) Size(byte[] b)
        {
            if (Starts(b, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A) && b.Length >= 24 && Ascii(b, 12, 4) == "IHDR")
                return (BigEndian(b, 16), BigEndian(b, 20));
            if (b.Length >= 10 && (Ascii(b, 0, 6) == "GIF87a" || Ascii(b, 0, 6) == "GIF89a"))
                return (b[6] | b[7] << 8, b[8] | b[9] << 8);
            if (Starts(b, 0, 0xFF, 0xD8, 0xFF) || (b.Length >= 12 && Ascii(b, 0, 4) == "RIFF" && Ascii(b, 8, 4) == "WEBP"))
                return (DefaultSize, DefaultSize);
            throw new InvalidDataException("The downloaded data is not an image.");
        }

        static bool Starts(byte[] b, int offset, params int[] prefix)
        {
            if (b.Length < offset + prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++) if (b[offset + i] != prefix[i]) return false;
            return true;
        }

        static string Ascii(byte[] b, int offset, int count) => Encoding.ASCII.GetString(b, offset, count);
        static int BigEndian(byte[] b, int offset) => b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3];
    }
}
