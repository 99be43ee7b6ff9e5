/*
 * Provides the shared test fixtures: one lazily booted device, an activity that passes permission
 * results on to LocationUtils, and a loopback HTTP server for image loading. The assembly
 * attribute turns off test parallelism because every test class uses the same device and the same
 * library statics.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Android.Content.PM;
using AndroidHost;
using MAUIUtils.Platforms.Utils;
using Xunit;
using Activity = Android.App.Activity;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MAUIUtils.Tests
{
    /// <summary>One device for the whole run, booted on first use; the screen utilities are initialised from its metrics, as the app's start does.</summary>
    internal static class Host
    {
        private static Device device;

        public static Device Device
        {
            get
            {
                if (device == null)
                {
                    // The device is built once on first access and then reused for the whole run.
                    device = Device.Boot(new DeviceSettings { EchoLog = false });
                    // Screen utilities are initialised straight after boot, so conversion tests
                    // depend on this device's density and size.
                    ScreenUtils.InitializeScreenUtils(device.Resources.DisplayMetrics);
                }
                return device;
            }
        }

        public static TestActivity StartActivity() => Device.Start<TestActivity>();
    }

    /// <summary>An app activity that forwards permission results to LocationUtils, as the library asks its callers to.</summary>
    public class TestActivity : Activity
    {
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
            => LocationUtils.HandlePermissionRequestResult(requestCode, permissions, grantResults);
    }

    /// <summary>Serves /pic.png (a 40x20 PNG header) on 127.0.0.1 at a free port; anything else is 404.</summary>
    internal sealed class ImageServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public ImageServer()
        {
            // Binding a TcpListener to port 0 lets the system pick a free loopback port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            // The probe is stopped before HttpListener claims the same port through the prefix;
            // the prefix ends with a slash, as HttpListener prefixes must.
            probe.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            // The serve loop runs in the background and is not awaited.
            _ = Task.Run(Serve);
        }

        public string Address { get; }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, and returning ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Only the exact path /pic.png gets a body; any other path gets a 404 with an
                // empty response.
                byte[] body = context.Request.Url.AbsolutePath == "/pic.png" ? Png(40, 20) : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        private static byte[] Png(int width, int height)
        {
            // The buffer is 33 bytes long; width and height are written big-endian at offsets 16
            // and 20, and every byte after offset 25 stays zero.
            var png = new byte[33];
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
            BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
            BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
            png[24] = 8;
            png[25] = 6;
            return png;
        }

        /// <summary>
        /// Closing the listener also ends Serve through the exception above.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
