/*
 * Tests the MAUI-level helpers: sized image URLs, theme resources with platform values, Shell
 * navigation, secure storage with its move from the legacy store, and the app version number.
 * xUnit creates a new instance for each test and calls Dispose afterwards. The instance saves
 * Application.Current when it is built, and Dispose restores it, so a test that installs its own
 * application leaves no trace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MAUIUtils.Controls;
using Plugin.Maui.FormsMigration;
using Xunit;

namespace MAUIUtils.Tests
{
    public class MauiJobsTests : IDisposable
    {
        private const string Upload = "/example-cloud/image/upload/";
        private readonly AndroidHost.Device device = Host.Device;
        /// <summary>
        /// This is read when the instance is built, before any test replaces the current
        /// application.
        /// </summary>
        private readonly Application previousApp = Application.Current;

        public void Dispose() => Application.Current = previousApp;

        /// <summary>
        /// A bare application whose only window shows the given page, so the Shell becomes the
        /// window's page once CreateWindow runs.
        /// </summary>
        private class ShellApp : Application
        {
            private readonly Page page;
            public ShellApp(Page page) { this.page = page; }
            protected override Window CreateWindow(IActivationState activationState) => new Window(page);
        }

        /// <summary>
        /// Keeps the query that Shell hands over through IQueryAttributable, so a test can check
        /// what arrived.
        /// </summary>
        private class DetailPage : ContentPage, IQueryAttributable
        {
            public IDictionary<string, object> Query { get; private set; }
            public void ApplyQueryAttributes(IDictionary<string, object> query) => Query = query;
        }

        /// <summary>
        /// Returns null when no source has been set yet.
        /// </summary>
        private static string SourceUrl(Image image) => ((UriImageSource)image.Source)?.Uri.ToString();

        [Fact]
        public void SizedImageUrlCarriesItsHeight()
        {
            // A 100x50 request yields a fit crop keyed only on the 50 height.
            Assert.EndsWith(Upload + "c_fit,h_50/q_auto,f_auto/menu/burger.png", SourceUrl(new SizedImage { WidthRequest = 100, HeightRequest = 50, ImagePath = "menu/burger.png" }));
            // An absolute URL is used unchanged, without any sizing segment.
            Assert.Equal("https://example.com/a.png", SourceUrl(new SizedImage { WidthRequest = 1, HeightRequest = 1, ImagePath = "https://example.com/a.png" }));
        }

        [Fact]
        public void SizedImageWaitsForItsArrangedSize()
        {
            var image = new SizedImage { ImagePath = "menu/burger.png" };
            // Before it is arranged, the image has no size, so it has no source and is not
            // initialised.
            Assert.Null(image.Source);
            Assert.False(image.Initialized);

            ((IView)image).Arrange(new Rect(0, 0, 80, 40));
            Assert.EndsWith(Upload + "c_fit,h_40/q_auto,f_auto/menu/burger.png", SourceUrl(image));
        }

        [Fact]
        public void ResourcesComeFromTheCurrentThemeWithAndroidPlatformValues()
        {
            // A fresh application keeps these theme dictionaries from leaking into the real
            // application.
            Application.Current = new Application();
            var light = new ResourceDictionary
            {
                { "Title", "Hello" },
                { "Pad", new OnPlatform<double> { Platforms = { new On { Platform = new[] { "iOS" }, Value = "4" }, new On { Platform = new[] { "Android" }, Value = "8" } } } },
            };
            var dark = new ResourceDictionary
            {
                { "Title", "Good night" },
                { "Gap", new OnPlatform<double> { Platforms = { new On { Platform = new[] { "iOS" }, Value = "4" } } } },
            };

            MAUIUtils.SetTheme(light);
            // OnPlatform resolves to the Android entry, 8, and ignores the iOS one.
            Assert.Equal(("Hello", 8d), (MAUIUtils.GetResource<string>("Title"), MAUIUtils.GetResource<double>("Pad")));

            MAUIUtils.SetTheme(dark);
            Assert.Equal("Good night", MAUIUtils.GetResource<string>("Title"));
            // Setting the dark theme replaces the light one, so Pad is gone and reads as 0, and
            // Gap reads as 0 because it has no Android entry.
            Assert.Equal((0d, 0d), (MAUIUtils.GetResource<double>("Pad"), MAUIUtils.GetResource<double>("Gap")));
        }

        [Fact]
        public async Task NavigationPushesRoutesAndGoesBackByLevels()
        {
            var shell = new Shell { Items = { new ShellContent { Route = "home", Content = new ContentPage() } } };
            var app = new ShellApp(shell);
            Application.Current = app;
            ((IApplication)app).CreateWindow(null);
            // Routes are global, so the finally block unregisters this one.
            Routing.RegisterRoute("detail", typeof(DetailPage));
            try
            {
                await MAUIUtils.NavigateToPage("detail", animate: false);
                await MAUIUtils.NavigateToPage("detail", new Dictionary<string, object> { { "id", 7 } }, animate: false);
                // Each push adds another level, so two pushes give two detail pages.
                Assert.Equal("//home/detail/detail", shell.CurrentState.Location.ToString());
                // The query reaches the second page through ApplyQueryAttributes.
                Assert.Equal(7, ((DetailPage)shell.CurrentPage).Query["id"]);

                // With clearStack, the pushed page replaces the stack and leaves a single detail
                // page.
                await MAUIUtils.NavigateToPage("detail", clearStack: true, animate: false);
                Assert.Equal("//home/detail", shell.CurrentState.Location.ToString());

                // A level count of 0 goes back all the way to the root.
                await MAUIUtils.GoBack(0, false);
                Assert.Equal("//home", shell.CurrentState.Location.ToString());

                await MAUIUtils.NavigateToPage("detail", animate: false);
                await MAUIUtils.NavigateToPage("detail", animate: false);
                // Two levels back undo the two pushes exactly.
                await MAUIUtils.GoBack(2, false);
                Assert.Equal("//home", shell.CurrentState.Location.ToString());
            }
            finally
            {
                Routing.UnRegisterRoute("detail");
            }
        }

        [Fact]
        public void SecureStorageSetsGetsAndDeletesKeys()
        {
            var storage = new MAUISecureStorage();
            Assert.True(storage.SetKey("pin", "1234"));
            Assert.Equal("1234", storage.GetKey("pin"));
            Assert.True(storage.DeleteKey("pin"));
            Assert.Null(storage.GetKey("pin"));
            // Deleting a key that is already gone reports false.
            Assert.False(storage.DeleteKey("pin"));
        }

        [Fact]
        public async Task SecureStorageMovesLegacyValuesIntoTheNewStore()
        {
            // The legacy file holds a real token and a whitespace-only value under the key that is
            // overwritten next.
            File.WriteAllText(LegacySecureStorage.FilePath, "{\"token\":\"abc\",\"blank\":\" \"}");
            var storage = new MAUISecureStorage();
            // The new store already has a value for this key before any read happens.
            storage.SetKey("blank", "new");

            Assert.Equal("abc", storage.GetKey("token"));
            // Reading the token moves it: it is removed from the legacy store and written to MAUI
            // SecureStorage.
            Assert.Null(await LegacySecureStorage.GetAsync("token"));
            Assert.Equal("abc", await Microsoft.Maui.Storage.SecureStorage.Default.GetAsync("token"));
            // The value in the new store wins over the legacy whitespace value.
            Assert.Equal("new", storage.GetKey("blank"));
            File.Delete(LegacySecureStorage.FilePath);
        }

        [Fact]
        public void AppVersionIsTheVersionNameWithoutDots()
        {
            var system = new MAUIAppSystem();
            try
            {
                device.Settings.VersionName = "2.10.3";
                // The dots are dropped and the digits are read as one number, so 2.10.3 becomes
                // 2103.
                Assert.Equal(2103, system.AppVersion);
                device.Settings.VersionName = "2.1-beta";
                // A version whose remainder is not purely digits gives null.
                Assert.Null(system.AppVersion);
            }
            finally
            {
                // The version is reset so later tests see the value the device started with.
                device.Settings.VersionName = "1.0";
            }
        }
    }
}
