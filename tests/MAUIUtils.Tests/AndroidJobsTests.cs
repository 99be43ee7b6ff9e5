/*
 * Exercises the library's Android helpers on the single device that Host boots: the app hash, the
 * store redirect, email, dialogs, location permission and fixes, image loading, text fitting,
 * centred spans, paging, colours, screen conversions and trace logging. Most tests start an
 * activity through Host.StartActivity and then read back what the device recorded, such as its
 * system intents, rendered screen, open dialogs, permission requests or log lines. The device and
 * several statics outlive a single test, so any test that changes shared state undoes it in a
 * finally block. That shared state includes the location event, the scroll pause, the trace
 * listeners and the openable schemes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Android.Content;
using Android.Graphics;
using Android.Locations;
using Android.Widget;
using FFImageLoading;
using MAUIUtils.Platforms;
using MAUIUtils.Platforms.Extensions;
using MAUIUtils.Platforms.Utils;
using Xunit;
using Permission = Android.Content.PM.Permission;
using View = Android.Views.View;

namespace MAUIUtils.Tests
{
    public class AndroidJobsTests
    {
        /// <summary>
        /// The same constant revokes or grants the permission and also serves as the single
        /// permission expected in the recorded request.
        /// </summary>
        private const string FineLocation = Android.Manifest.Permission.AccessFineLocation;
        /// <summary>
        /// Reading Host.Device boots the device on first use and initialises the screen utilities,
        /// so every test instance works on that one device.
        /// </summary>
        private readonly AndroidHost.Device device = Host.Device;

        [Fact]
        public void AppHashIsTheCutSha256OfPackageAndSigner()
        {
            // The signed text is the package name, a single space, then the signing certificate as
            // lowercase hex.
            string signed = device.Settings.PackageName + " " + Convert.ToHexStringLower(device.Settings.SigningCertificate);
            // Only the first 9 bytes of the SHA-256 digest are Base64-encoded, which gives 12
            // characters with no padding; Substring then keeps the first 11 of them.
            string expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(signed)), 0, 9).Substring(0, 11);

            Assert.Equal(expected, DroidUtils.GetAppHash(device.Application));
        }

        [Fact]
        public void StoreRedirectOpensTheStoreAppOrElseTheBrowserAndFinishes()
        {
            // With no extra scheme openable, the redirect falls back to the web link and still
            // finishes the calling activity.
            var viaBrowser = Host.StartActivity();
            MAUIUtils.RedirectToAppStore();
            Assert.Equal("https://play.google.com/store/apps/details?id=com.example.app", device.SystemIntents.Last().Data.ToString());
            Assert.True(viaBrowser.IsFinishing);

            var viaStore = Host.StartActivity();
            // Adding the scheme makes the device report it can open the store link, so the
            // redirect prefers it; the finally block removes it again so later tests see the
            // default.
            device.Settings.OpenableSchemes.Add("market");
            try { MAUIUtils.RedirectToAppStore(); }
            finally { device.Settings.OpenableSchemes.Remove("market"); }
            Assert.Equal("market://details?id=com.example.app", device.SystemIntents.Last().Data.ToString());
            Assert.True(viaStore.IsFinishing);
        }

        [Fact]
        public void EmailComposerSendsToAMailApp()
        {
            Host.StartActivity();
            MAUIUtils.OpenEmailComposer(new[] { "help@example.com" }, "Card", "Hello");

            var intent = device.SystemIntents.Last();
            // The composer uses ActionSendto with a bare mailto: URI and carries the recipients,
            // subject and body as extras rather than in the URI.
            Assert.Equal((Intent.ActionSendto, "mailto:"), (intent.Action, intent.Data.ToString()));
            Assert.Equal(new[] { "help@example.com" }, intent.GetStringArrayExtra(Intent.ExtraEmail));
            Assert.Equal(("Card", "Hello"), (intent.GetStringExtra(Intent.ExtraSubject), intent.GetStringExtra(Intent.ExtraText)));
        }

        [Fact]
        public void DialogButtonsRunTheirActionsWhenPressed()
        {
            var activity = Host.StartActivity();
            // The resource table returns a fresh id, and the dialog shows the resolved text for
            // that id rather than the id itself.
            int titleId = device.ResourceTable.Add("string", "delete_title", "Delete card?");
            string pressed = null;
            var dialog = DialogUtils.ShowDialog(new DialogUtils.DialogOptions(activity)
            {
                TitleResourceId = titleId,
                Message = "It cannot be undone.",
                PositiveButton = new DialogUtils.DialogOptions.DialogButton("Delete", (s, e) => pressed = "Delete"),
                NegativeButton = new DialogUtils.DialogOptions.DialogButton("Keep"),
            });
            // The render lists the negative button before the positive one; stripping carriage
            // returns makes the match independent of line endings.
            Assert.Contains("dialog \"Delete card?\"\n  message \"It cannot be undone.\"\n  buttons [Keep] [Delete]", device.Render().Replace("\r", ""));
            // Pressing the positive button runs its handler and also closes the dialog.
            device.PressDialogButton("Delete");
            Assert.Equal("Delete", pressed);
            Assert.False(dialog.IsShowing);

            // With no buttons given, the short overload shows a single OK button, and pressing it
            // leaves no dialog open.
            DialogUtils.ShowDialog(activity, "Saved", null);
            Assert.Contains("buttons [OK]", device.Render());
            device.PressDialogButton("OK");
            Assert.Empty(device.Dialogs);
        }

        [Fact]
        public void LoadingDialogSpinsWithoutButtonsUntilDismissed()
        {
            var dialog = DialogUtils.ShowLoadingDialog(Host.StartActivity(), "Please wait", "Sending");
            string screen = device.Render();
            // The loading dialog shows only an indeterminate progress bar and no button row.
            Assert.Contains("ProgressBar indeterminate", screen);
            Assert.DoesNotContain("buttons", screen);

            // Back does not cancel the loading dialog; only Dismiss closes it.
            device.Back();
            Assert.True(dialog.IsShowing);
            device.Invoke(dialog.Dismiss);
            Assert.Empty(device.Dialogs);
            // A null activity yields null instead of a dialog.
            Assert.Null(DialogUtils.ShowLoadingDialog(null));
        }

        [Fact]
        public void LocationPermissionIsRequestedAndItsGrantReported()
        {
            // Revoking first forces GetLastKnownLocation to ask for the permission instead of
            // reading a fix.
            device.Revoke(FineLocation);
            var activity = Host.StartActivity();
            int granted = 0;
            EventHandler onGranted = (s, e) => granted++;
            // LocationPermissionGranted is static, so the handler is removed in finally to keep
            // counts from leaking into other tests.
            LocationUtils.LocationPermissionGranted += onGranted;
            try
            {
                // Without the permission the call returns null and files exactly one request,
                // under LocationRequestCode, for fine location only.
                Assert.Null(LocationUtils.GetLastKnownLocation(activity));
                var request = Assert.Single(device.PermissionRequests);
                Assert.Equal((LocationUtils.LocationRequestCode, FineLocation), (request.RequestCode, request.Permissions.Single()));

                // The answer reaches HandlePermissionRequestResult through
                // TestActivity.OnRequestPermissionsResult; RunUntilIdle lets that callback run
                // before the count is read.
                device.AnswerPermission(true);
                device.RunUntilIdle();
                Assert.Equal(1, granted);
                Assert.True(LocationUtils.HasLocationPermission(activity));

                // A later denied result with the same code does not raise the event, so the count
                // stays at 1.
                LocationUtils.HandlePermissionRequestResult(LocationUtils.LocationRequestCode, new[] { FineLocation }, new[] { Permission.Denied });
                Assert.Equal(1, granted);
            }
            finally
            {
                LocationUtils.LocationPermissionGranted -= onGranted;
            }
        }

        [Fact]
        public void TheNewerOfTheGpsAndNetworkFixesWins()
        {
            device.Grant(FineLocation);
            // The GPS fix is five minutes old and the network fix one minute old, so the newer
            // network fix must win even though it is not from GPS.
            device.SetLocation(LocationManager.GpsProvider, 38.7, -9.1, DateTime.UtcNow.AddMinutes(-5));
            device.SetLocation(LocationManager.NetworkProvider, 41.1, -8.6, DateTime.UtcNow.AddMinutes(-1));

            Location location = LocationUtils.GetLastKnownLocation(Host.StartActivity());

            Assert.Equal((LocationManager.NetworkProvider, 41.1), (location.Provider, location.Latitude));
        }

        [Fact]
        public void LoadImageAsksForTheViewSizeAndShowsThePlaceholderMeanwhile()
        {
            var activity = Host.StartActivity();
            int placeholder = device.ResourceTable.Add("drawable", "placeholder");
            var view = new ImageView(activity);
            // The view is laid out at 150x75 pixels; the sized URL is computed from this.
            view.Layout(0, 0, 150, 75);
            // Paused as while a list scrolls, so the sized URL is never fetched.
            ImageViewExtension.ScrollStateChange(null, new AbsListView.ScrollStateChangedEventArgs(null, ScrollState.Fling));
            try
            {
                // LoadImage runs inside device.Invoke, and RunUntilIdle must report true once the
                // pending work has settled.
                device.Invoke(() => view.LoadImage(activity, "menu/burger.png", placeholder: placeholder));
                Assert.True(device.RunUntilIdle());

                // 150x75 px at density 2 is 100x50, scaled up to 200 on the longer side.
                Assert.EndsWith("/example-cloud/image/upload/c_fill,w_200,h_100/q_auto,f_auto/menu/burger.png", view.Tag.ToString());
                // While the fetch is paused, the placeholder is shown at alpha 0.
                Assert.Equal(("placeholder", 0f), (view.Drawable.ToString(), view.Alpha));
            }
            finally
            {
                // Cancelling the view's work and resuming the idle scroll state lets later tests
                // load images normally.
                ImageService.Instance.CancelWorkForView(view);
                ImageViewExtension.ScrollStateChange(null, new AbsListView.ScrollStateChangedEventArgs(null, ScrollState.Idle));
            }
        }

        [Fact]
        public void LoadImageCallsSuccessOrErrorForWhatTheServerAnswers()
        {
            using var server = new ImageServer();
            var activity = Host.StartActivity();
            int placeholder = device.ResourceTable.Add("drawable", "placeholder");
            var view = new ImageView(activity);
            // At 300x150 pixels this view differs in size from the 40x20 image the server returns.
            view.Layout(0, 0, 300, 150);
            var calls = new List<string>();
            void Load(string path) => device.Invoke(() => view.LoadImage(activity, server.Address + path, placeholder: placeholder,
                onSuccessCallback: (s, e) => calls.Add("success"), onErrorCallback: (s, e) => calls.Add("error"), onFinishCallback: (s, e) => calls.Add("finish")));

            Load("pic.png");
            Assert.True(device.RunUntilIdle());
            // Success is reported before finish.
            Assert.Equal(new[] { "success", "finish" }, calls);
            // After success the view holds the decoded 40x20 bitmap at full alpha, and its tag is
            // emptied.
            Assert.Equal(("bitmap 40x20 " + server.Address + "pic.png", 1f, ""), (view.Drawable.ToString(), view.Alpha, view.Tag.ToString()));

            calls.Clear();
            // The server answers 404 for this path, so error then finish run and the placeholder
            // stays.
            Load("missing.png");
            Assert.True(device.RunUntilIdle());
            Assert.Equal(new[] { "error", "finish" }, calls);
            Assert.Equal("placeholder", view.Drawable.ToString());

            // A newer load claims the view before this one's success: the view goes back to the placeholder.
            device.Invoke(() => view.LoadImage(activity, server.Address + "pic.png", placeholder: placeholder, onSuccessCallback: (s, e) => view.Tag = server.Address + "other.png"));
            Assert.True(device.RunUntilIdle());
            Assert.Equal("placeholder", view.Drawable.ToString());
        }

        [Fact]
        public void FitTextShrinksTheTextOntoOneLine()
        {
            var text = new TextView(device.Application) { Text = "Hello wonderful world" };
            text.Layout(0, 0, 100, 40);
            text.FitText();
            // In a 100x40 box, the single-line text shrinks to 9 so that it fits on one line.
            Assert.Equal((9f, 1), (text.Paint.TextSize, text.LineCount));

            var twoLines = new TextView(device.Application) { Text = "Hello\nwonderful world" };
            twoLines.Layout(0, 0, 100, 40);
            twoLines.FitText();
            // An explicit newline keeps two lines, so the text only shrinks to 13.
            Assert.Equal((13f, 2), (twoLines.Paint.TextSize, twoLines.LineCount));

            var notLaidOut = new TextView(device.Application) { Text = "Hello wonderful world" };
            // A view that was never laid out has no size to fit against, so its text size stays at
            // 28.
            notLaidOut.FitText();
            Assert.Equal(28f, notLaidOut.Paint.TextSize);
        }

        [Fact]
        public void CentredImageSpanSitsOnTheMiddleOfTheText()
        {
            var span = new ImageSpanExtension(device.Application, device.ResourceTable.Add("drawable", "star"), true);
            var paint = new Paint { TextSize = 20 };
            var metrics = new Paint.FontMetricsInt();
            var canvas = new Canvas(Bitmap.CreateBitmap(100, 100, Bitmap.Config.Argb8888));

            // For a paint of size 20, GetSize returns 48 and rewrites the metrics so the line
            // spans from -30 to 18, which is also 48 high.
            Assert.Equal(48, span.GetSize(paint, null, 0, 1, metrics));
            Assert.Equal((-30, -30, 18, 18), (metrics.Top, metrics.Ascent, metrics.Descent, metrics.Bottom));
            // Drawn at x 5 with top 0, baseline 50 and bottom 60, the span translates the canvas
            // by 5 and 20 before it draws.
            span.Draw(canvas, null, 0, 1, 5, 0, 50, 60, paint);
            Assert.Contains("translate 5 20", canvas.Operations);
        }

        [Fact]
        public void CurrentPageIsTheScrollRoundedToWholePages()
        {
            var view = new View(device.Application) { ScrollX = 150, ScrollY = 390 };
            view.Layout(0, 0, 100, 200);

            // Dividing the scroll by the 100x200 page gives 150/100 = 1.5, which rounds to 2, and
            // 390/200 = 1.95, which rounds to 2.
            Assert.Equal(new Point(2, 2), view.GetCurrentPage());
            // Passing the extra point changes only the X page here, from 2 to 1.
            Assert.Equal(new Point(1, 2), view.GetCurrentPage(new Point(50, 0)));
            // The null receiver returns null rather than throwing.
            Assert.Null(((View)null).GetCurrentPage());
        }

        [Fact]
        public void ResourceColourKeepsItsChannels()
        {
            int accent = device.ResourceTable.Add("color", "accent", "#80FF8000");
            // The alpha of 0x80 from the resource survives the conversion along with the three
            // colour channels.
            Assert.Equal(Color.Argb(0x80, 0xFF, 0x80, 0x00), ResourceUtils.GetColorFromResources(device.Application, accent));
        }

        [Fact]
        public void ScreenConversionsFollowTheDisplayDensity()
        {
            // The device density is 2, so 10 dp gives 20 px and 30 px gives 15 dp.
            Assert.Equal((20d, 15d), (ScreenUtils.GetPixels(10), ScreenUtils.GetDps(30)));
            // These values come from the display metrics that Host passed to
            // InitializeScreenUtils.
            Assert.Equal<(int?, int?, double?)>((540, 960, 320), (ScreenUtils.ScreenWidth, ScreenUtils.ScreenHeight, ScreenUtils.ScreenDensityDPI));
            Assert.Equal(20d, MAUIUtils.GetPixels(10));
        }

        [Fact]
        public void TraceListenerWritesToTheDeviceLogUnderItsTag()
        {
            // Only the Tag entry of the settings string becomes the log tag; the Other entry has
            // no visible effect.
            var listener = new AndroidTraceListener("Tag=Loyalty, Other=1");
            Trace.Listeners.Add(listener);
            try
            {
                // The category is written in parentheses before the message; a warning logs as W
                // and an error as E.
                Logging.Log.WriteLine(TraceLevel.Warning, "low battery", "Power");
                Logging.Log.WriteLine(TraceLevel.Error, "no network");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            // The bracketed part varies from call to call, so only the prefix and suffix of each
            // line are checked.
            Assert.Contains(device.LogLines, l => l.StartsWith("W/Loyalty: [") && l.EndsWith("]: (Power): low battery"));
            Assert.Contains(device.LogLines, l => l.StartsWith("E/Loyalty: [") && l.EndsWith("]: no network"));
        }
    }
}
