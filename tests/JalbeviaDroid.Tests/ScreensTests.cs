/*
 * Covers the app's content screens against the fixture's back end. These are brands and their
 * concept pages, challenges for a logged client, the home content and highlight links, the
 * first-run tutorial, store ordering with and without a location, the inbox, and the order page's
 * delivery links. Each test starts at home by first marking the tutorial as seen, then taps and
 * asserts on the screen dump. Tests that blank back-end content or brand links keep the old values
 * and restore them in finally, because the fixture is shared with the other classes.
 */
using Jalbevia.Droid.Code;
using Jalbevia.Droid.Code.Order;
using System.Linq;
using Xunit;

namespace JalbeviaDroid.Tests
{
    [Collection("App")]
    public class ScreensTests
    {
        private readonly AppFixture App;

        public ScreensTests(AppFixture app)
        {
            App = app;
        }

        private string LaunchAtHome()
        {
            // Marking first use as done makes the launch open home instead of the tutorial.
            App.Manager.SaveFirstUse();
            return App.Launch();
        }

        [Fact]
        public void RestaurantsOpenABrandsConceptPagesAndAChallenge()
        {
            LaunchAtHome();
            App.LogIn("934567890", "Segredo2");
            try
            {
                var screen = App.Tap("restaurantsButton");
                Assert.Contains("\"Forno da Vila\"", screen);
                Assert.Contains("\"Provador de marcas\"", screen);

                screen = App.Tap("Mar Salgado");
                Assert.Contains("Conceito Mar Salgado", screen);
                Assert.Contains("Peixe fresco todos os dias", screen);
                // One page_dot per concept page, so this brand has two pages.
                Assert.Equal(2, screen.Split('\n').Count(line => line.Contains("image=page_dot")));
                // Moves the concept pager to its second page, index 1.
                App.Device.Swipe("pgrConcepts", 1);
                Assert.Contains("A nossa história", App.Screen());

                // Back returns to the brand list, and Screen waits for it before the challenge is
                // tapped.
                App.Device.Back();
                App.Screen();
                screen = App.Tap("Provador de marcas");
                Assert.Contains("\"PROVADOR\"", screen);
                Assert.Contains("deste desafio: Provou as três marcas", screen);
                Assert.Contains("Completaste este desafio", screen);
            }
            finally
            {
                App.LogIn(null);
            }
            // Once logged out, the challenge is no longer listed, so challenges only show for a
            // logged client.
            Assert.DoesNotContain("Provador de marcas", App.Tap("restaurantsButton"));
        }

        [Fact]
        public void UnreadableConceptContentShowsNoInternetWhoseButtonReturns()
        {
            LaunchAtHome();
            App.Tap("restaurantsButton");
            // Logging out drops the content the app keeps, so the next read asks the back end.
            App.LogIn(null);
            // The content list is kept and then nulled so the next read fails; finally restores it
            // even if an assertion fails.
            var cms = App.Backend.Loyalty.Cms;
            App.Backend.Loyalty.Cms = null;
            try
            {
                Assert.Contains("Sem ligação à Internet", App.Tap("Forno da Vila"));
                // The no-internet screen's button closes it and leaves the concept fragment on
                // top.
                App.Tap("btAction");
                Assert.DoesNotContain("Sem ligação à Internet", App.Screen());
                Assert.EndsWith(".RestaurantConceptFragment", App.Device.BackStackNames.Last());
            }
            finally
            {
                App.Backend.Loyalty.Cms = cms;
            }
        }

        [Fact]
        public void HomeShowsContentAndHighlightsWhoseConceptLinkOpensTheBrand()
        {
            // A link without its closing '#' still names its content group.
            var forno = App.Backend.Loyalty.Cms.Single(c => (int)c["Id"] == 71);
            // The link text is set without its trailing '#' to check it still opens the same
            // content group.
            forno["Link"] = "Ver o forno#cms6";
            var screen = LaunchAtHome();
            Assert.Contains("Bem-vindo", screen);
            Assert.Contains("Novidades da estação", screen);
            Assert.Contains("Sabores do mar", screen);
            Assert.Contains("Come melhor", screen);
            // The nutritional plan link has no screen, so only the two concept links get a button.
            Assert.DoesNotContain("PLANO NUTRICIONAL", screen);

            // The highlight's button shows the link text before the '#', in upper case.
            screen = App.Tap("VER O FORNO");
            Assert.Contains("Conceito Forno da Vila", screen);
            Assert.Contains("Massa de fermentação lenta", screen);
            // Puts back the closing '#'.
            forno["Link"] = "Ver o forno#cms6#";
        }

        [Fact]
        public void TutorialPagesEndInHomeAndTheNextStartOpensHome()
        {
            App.Launch();
            // Without the FirstUse key, the next start counts as a first run and opens the
            // tutorial.
            RestaurantApp.SecureStorage.Current.DeleteKey("FirstUse");
            var screen = App.Launch();
            Assert.Contains("Junta pontos", screen);
            Assert.Contains("\"Seguinte\"", screen);

            // Two taps on Seguinte reach the last page, whose button is Começar.
            App.Tap("Seguinte");
            screen = App.Tap("Seguinte");
            Assert.Contains("Troca por prémios", screen);
            screen = App.Tap("Começar");
            Assert.Contains("Bem-vindo", screen);
            // Finishing the tutorial leaves home as the only back-stack entry, so Back cannot
            // return to the tutorial, and first use is now recorded.
            Assert.EndsWith(".HomeFragment", Assert.Single(App.Device.BackStackNames));
            Assert.False(App.Manager.FirstUse());

            Assert.Contains("Bem-vindo", App.Launch());
        }

        [Fact]
        public void StoresKeepTheirOrderWithoutALocationAndPutTheNearestFirstWithOne()
        {
            LaunchAtHome();
            // The four stores in the back end's order.
            string[] names = { "Mar Salgado Chiado", "Forno da Vila Boavista", "Horta Viva Baixa", "Mar Salgado Cascais" };

            var screen = App.Tap("storesButton");
            // Sorting the names by where they appear in the dump gives the listing order; with no
            // location it matches the back end's order. Stores of another company are left out.
            Assert.Equal(names, names.OrderBy(name => screen.IndexOf(name)));
            Assert.DoesNotContain("Loja de outra empresa", screen);

            // Near Porto: Porto first, then Coimbra, then Lisbon and Cascais.
            App.Device.SetLocation(Android.Locations.LocationManager.GpsProvider, 41.15, -8.61);
            // Leaving and reopening the tab rebuilds the list using the new location.
            App.Tap("homeButton");
            screen = App.Tap("storesButton");
            // Sorting by distance from Porto gives Boavista, then Baixa, then Chiado, then
            // Cascais.
            Assert.Equal(new[] { names[1], names[2], names[0], names[3] }, names.OrderBy(name => screen.IndexOf(name)));
        }

        [Fact]
        public void InboxShowsTheMessagesAndLeavingItGivesTheHeaderItsInboxBack()
        {
            LaunchAtHome();
            App.LogIn("934567890", "Segredo2");
            try
            {
                var screen = App.Tap("header_right");
                Assert.Contains("Sexta-feira de marisco", screen);
                Assert.Contains("Bem-vindo ao cartão de cliente", screen);
                // Entry count before tapping the header on the inbox, to show the tap reloads
                // rather than stacks.
                int entries = App.Device.BackStackNames.Count;
                // On the inbox the button reloads it rather than opening another.
                App.Tap("header_right");
                Assert.Equal(entries, App.Device.BackStackNames.Count);

                // Back leaves the inbox, and the header button opens it again.
                App.Device.Back();
                Assert.DoesNotContain("Sexta-feira de marisco", App.Screen());
                Assert.Contains("Sexta-feira de marisco", App.Tap("header_right"));
            }
            finally
            {
                App.LogIn(null);
            }
            // Logged out, the inbox has no messages.
            Assert.Contains("Não tens notificações.", App.Tap("header_right"));
        }

        [Fact]
        public void OrderOpensTheBrandsDeliveryPageAndWithoutOneShowsNoInternet()
        {
            LaunchAtHome();
            var root = (RootActivity)App.Device.CurrentActivity;

            // Navigation runs on the device's thread and places the order page in the pager's item
            // container.
            App.Device.Invoke(() => root.RequestNavigationTo(new OrderFragment(), Jalbevia.Droid.Resource.Id.pagerItemContainer, false));
            var screen = App.Screen();
            Assert.Contains("\"Mar Salgado\"", screen);
            Assert.DoesNotContain("Horta Viva", screen);
            App.Tap("Forno da Vila");
            // Tapping a brand opens its delivery page through a system intent carrying the brand's
            // URL.
            Assert.Contains("https://encomendas.example.pt/forno-da-vila", App.Device.SystemIntents.Last().ToString());

            // GetSBrands returns the manager's brand objects, so clearing URL_Delivery on them
            // changes what the order page reads. The old links are kept by index so the loop in
            // finally can restore them.
            var brands = App.Manager.LoyaltyManager.GetSBrands();
            var links = brands.Select(brand => brand.URL_Delivery).ToList();
            brands.ForEach(brand => brand.URL_Delivery = null);
            try
            {
                // A fresh launch gives a new root activity to navigate from.
                App.Launch();
                root = (RootActivity)App.Device.CurrentActivity;
                App.Device.Invoke(() => root.RequestNavigationTo(new OrderFragment(), Jalbevia.Droid.Resource.Id.pagerItemContainer, false));
                Assert.Contains("Sem ligação à Internet", App.Screen());
            }
            finally
            {
                for (int i = 0; i < brands.Count; i++) brands[i].URL_Delivery = links[i];
            }
        }
    }
}
