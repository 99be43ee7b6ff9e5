/*
 * Checks startup and the root activity's shell. The first run shows the tutorial and later runs go
 * home. The header greets a logged client and shows the inbox badge count. Footer tabs add one
 * back-stack entry each, except a tap on the current tab. Back on the last entry asks before
 * leaving only when logged in, and the tab strip selects by tag or index. Every test launches the
 * app first, and the ones that log in log out in finally.
 */
using Jalbevia.Droid.Code;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace JalbeviaDroid.Tests
{
    [Collection("App")]
    public class StartTests
    {
        private readonly AppFixture App;

        public StartTests(AppFixture app)
        {
            App = app;
        }

        [Fact]
        public void FirstRunShowsTheTutorialAndALaterRunHome()
        {
            App.Launch();
            // Deleting the FirstUse key makes the next launch a first run.
            RestaurantApp.SecureStorage.Current.DeleteKey("FirstUse");

            Assert.Contains("Tutorial", App.Launch());
            Assert.EndsWith(".ProfileTutorialFragment", App.Device.BackStackNames.Last());

            App.Manager.SaveFirstUse();
            // Once first use is saved, a launch opens home with the home footer item highlighted.
            Assert.Contains("footer_home_hl", App.Launch());
            Assert.EndsWith(".HomeFragment", App.Device.BackStackNames.Last());
        }

        [Fact]
        public void HeaderGreetsTheLoggedClientAndShowsTheInboxBadge()
        {
            App.Launch();
            App.LogIn("934567890", "Segredo2");
            try
            {
                var screen = App.Launch();
                Assert.Contains("Olá, Bruno Costa", screen);
                // The regex needs the badge id and the count "2" on the same dump line.
                Assert.Matches("header_right_badge[^\\n]*\"2\"", screen);
            }
            finally
            {
                App.LogIn(null);
            }
            // After logout the header greets nobody.
            Assert.DoesNotContain("Olá,", App.Launch());
        }

        [Fact]
        public void FooterTapsChangeTheScreenAndTheCurrentTabAddsNoEntry()
        {
            App.Launch();
            // Baseline back-stack size, since earlier tests may leave entries behind.
            int entries = App.Device.BackStackNames.Count;

            Assert.Contains("Marcas", App.Tap("restaurantsButton"));
            Assert.Contains("footer_restaurants_hl", App.Screen());
            Assert.Equal(entries + 1, App.Device.BackStackNames.Count);
            // Tapping the tab already shown adds no entry.
            App.Tap("restaurantsButton");
            Assert.Equal(entries + 1, App.Device.BackStackNames.Count);

            Assert.Contains("Cartão", App.Tap("cardButton"));
            Assert.Contains("Lojas", App.Tap("storesButton"));
            Assert.Contains("Perfil", App.Tap("profileButton"));
            // Each of the four tabs tapped adds exactly one entry, and Back returns to the
            // previous tab.
            Assert.Equal(entries + 4, App.Device.BackStackNames.Count);
            App.Device.Back();
            Assert.Contains("Lojas", App.Screen());
        }

        [Fact]
        public void BackOnTheLastEntryAsksBeforeLeavingOnlyWhenLoggedIn()
        {
            App.Launch();
            // Logged out, Back on the last entry closes the app without a dialog, leaving no
            // current activity.
            App.Device.Back();
            App.Screen();
            Assert.Empty(App.Device.Dialogs);
            Assert.Null(App.Device.CurrentActivity);

            App.Launch();
            App.LogIn("934567890", "Segredo2");
            try
            {
                // Logged in, the same Back asks first. "Não" keeps the root activity, while "Sair"
                // closes it.
                App.Device.Back();
                Assert.Contains("Desejas sair da aplicação?", App.Screen());
                App.Device.PressDialogButton("Não");
                Assert.IsType<RootActivity>(App.Device.CurrentActivity);
                App.Device.Back();
                App.Screen();
                App.Device.PressDialogButton("Sair");
                App.Screen();
                Assert.Null(App.Device.CurrentActivity);
            }
            finally
            {
                App.LogIn(null);
            }
        }

        [Fact]
        public void TabStripSelectsByTagAndIndex()
        {
            App.Launch();
            var root = (RootActivity)App.Device.CurrentActivity;
            var chosen = new List<string>();
            var tabs = new Dictionary<int, string>() { { 10, "Pizzas" }, { 20, "Massas" }, { 30, "Sobremesas" } };

            // Showing the strip selects its first tab and raises the handler for it, which is why
            // "Pizzas" is recorded before any tap.
            App.Device.Invoke(() => root.ShowTabList(tabs, (sender, e) => chosen.Add(((Android.Widget.Button)sender).Text)));
            Assert.Equal(new[] { "Pizzas" }, chosen);
            Assert.Contains("Sobremesas", App.Tap("Massas"));
            Assert.Equal(new[] { "Pizzas", "Massas" }, chosen);

            // Selecting by tag raises no handler. The unknown tag 99 leaves the selection on tag
            // 30, so the tap on the already selected "Sobremesas" adds nothing and the count stays
            // at 2.
            App.Device.Invoke(() => root.SelectTabByTag(30));
            App.Device.Invoke(() => root.SelectTabByTag(99));
            App.Tap("Sobremesas");
            Assert.Equal(2, chosen.Count);
            // Selecting index 0 silently moves back to "Pizzas", so tapping "Massas" raises the
            // handler again.
            App.Device.Invoke(() => root.SelectTabByIndex(0));
            App.Tap("Massas");
            Assert.Equal(new[] { "Pizzas", "Massas", "Massas" }, chosen);

            // Hiding the strip removes its tabs from the screen.
            App.Device.Invoke(() => root.HideTabList());
            Assert.DoesNotContain("Sobremesas", App.Screen());
        }
    }
}
