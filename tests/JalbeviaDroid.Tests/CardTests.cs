/*
 * UI tests for the app's loyalty card pages, run on a device through the shared AppFixture.
 * WithAna logs in the seeded client, relaunches, runs the test and always logs out again, so later
 * tests start without a client. Tests read screen dumps returned by App.Tap and App.Screen, and
 * read view properties inside App.Device.Invoke. They check the texts against the loyalty data the
 * back end holds. Tests that change that data go through App.Manager.LoyaltyManager or
 * App.Backend.Loyalty.
 */
using Android.Views;
using Android.Widget;
using Backend;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace JalbeviaDroid.Tests
{
    /// <summary>
    /// xUnit gives every class in the "App" collection the same AppFixture and never runs them in
    /// parallel, so the device and its login state carry over from test to test.
    /// </summary>
    [Collection("App")]
    public class CardTests
    {
        private readonly AppFixture App;

        public CardTests(AppFixture app)
        {
            App = app;
        }

        /// <summary>The inflated voucher cards of the discounts page, in order (the first is today's voucher).</summary>
        private List<View> Vouchers() => App.Device.Invoke(() =>
        {
            var list = (ViewGroup)App.Device.CurrentActivity.FindViewById(Jalbevia.Droid.Resource.Id.Card_DiscountsListView);
            // The page's first child is today's voucher card, so held vouchers start at index 1;
            // the other tests skip it with Skip(1) or an index plus one.
            return Enumerable.Range(0, list.ChildCount).Select(list.GetChildAt).ToList();
        });

        private static T In<T>(View card, int id) where T : View => card.FindViewById<T>(id);

        /// <summary>
        /// The test runs on a launch made after the login. The finally block logs out even when an
        /// assertion fails, which keeps the shared fixture from starting the next test signed in.
        /// </summary>
        private void WithAna(Action test)
        {
            App.Launch();
            App.LogIn("912345678", "Segredo1");
            try
            {
                App.Launch();
                test();
            }
            finally
            {
                App.LogIn(null);
            }
        }

        [Fact]
        public void WithNoClientTheCardLeadsToTheProfileLogin()
        {
            App.Launch();
            Assert.Contains("Entra na tua conta", App.Tap("cardButton"));
            // Without a client the card tab shows the login prompt and no btnMine button.
            Assert.DoesNotContain("btnMine", App.Screen());
            App.Tap("Card_LoginButtonView");
            Assert.EndsWith(".ProfileFragment", App.Device.BackStackNames.Last());
        }

        [Fact]
        public void ThePagesShowTheCardTheDiscountsAndTheHistoryTheBackEndHolds() => WithAna(() =>
        {
            var screen = App.Tap("cardButton");
            // The expected card number, name and points are the back end's data for the client who
            // logs in as 912345678. Texts appear in double quotes in the screen dump.
            Assert.Contains("\"Cartão n.º 1000001\"", screen);
            Assert.Contains("\"Ana Silva\"", screen);
            Assert.Contains("\"820 pontos\"", screen);

            screen = App.Tap("btnHistory");
            Assert.DoesNotContain("Card_PointsView", screen);
            Assert.Contains("Mar Salgado Chiado · 12,40 € · +124 pontos", screen);
            Assert.Contains("Horta Viva Baixa · 18,00 € · +180 pontos", screen);

            screen = App.Tap("btnDiscounts");
            // The list holds one card per held voucher plus today's card. For example, 5 held
            // vouchers give 6 cards, while the badge shows 5.
            int held = App.Manager.LoyaltyManager.GetClientVouchers(true).Count;
            Assert.Equal(held + 1, Vouchers().Count);
            Assert.Matches($"txtDiscountsBadge[^\\n]*\"{held}\"", screen);
            // Today's purchases build the voucher of tomorrow.
            Assert.Contains("Disponível amanhã", screen);

            // Only the cards on screen share the toggle: a rebuilt page and a left tab leave none behind.
            int Listeners() => (typeof(Jalbevia.Droid.VoucherComponent).GetField("VoucherToggled", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as Delegate)?.GetInvocationList().Length ?? 0;
            App.Tap("btnHistory");
            App.Tap("btnDiscounts");
            // Moving to history and back rebuilds the page, and one handler per card on the new
            // page must remain. Handlers left over from the old cards would push the count past
            // held + 1.
            Assert.Equal(held + 1, Listeners());
            App.Tap("homeButton");
            Assert.Equal(0, Listeners());
        });

        [Fact]
        public void EachVoucherKindShowsItsValueBrandAndExpiry() => WithAna(() =>
        {
            App.Tap("cardButton");
            App.Tap("btnDiscounts");
            // One line per held voucher: info text | value | active label or "-" when hidden |
            // "troféu" when the challenge image shows | expiry date.
            var lines = App.Device.Invoke(() => Vouchers().Skip(1).Select(card =>
                In<TextView>(card, Jalbevia.Droid.Resource.Id.VoucherInfoTextView).Text + " | " +
                In<TextView>(card, Jalbevia.Droid.Resource.Id.VoucherDetailsValueView).Text + " | " +
                (In<View>(card, Jalbevia.Droid.Resource.Id.VoucherInfoActiveView).Visibility == ViewStates.Visible ? In<TextView>(card, Jalbevia.Droid.Resource.Id.VoucherInfoActiveView).Text : "-") + " | " +
                (In<View>(card, Jalbevia.Droid.Resource.Id.VoucherDetailsChallengeImageView).Visibility == ViewStates.Visible ? "troféu" : "-") + " | " +
                In<TextView>(card, Jalbevia.Droid.Resource.Id.VoucherDetailsExpirationDateValueView).Text).ToList());

            // Expiry dates are expected at fixed day offsets from today, in dd.MM.yyyy form.
            string Expiry(int days) => DateTime.Today.AddDays(days).ToString("dd.MM.yyyy");
            Assert.Contains($"Vale de desconto | 5,00€ | Ativo | - | {Expiry(14)}", lines);
            // The third column takes whatever the active view shows when visible; for this percent
            // voucher that is a store name, not "Ativo".
            Assert.Contains($"Vale de desconto | 10% | Mar Salgado | - | {Expiry(23)}", lines);
            Assert.Contains($"Vale de 1 produto | 1 | - | - | {Expiry(28)}", lines);
            Assert.Contains($"Vale de 1 produto | 1 | Ativo | troféu | {Expiry(29)}", lines);
            Assert.Contains($"Vale promocional | 3,00€ | - | - | {Expiry(24)}", lines);
        });

        [Fact]
        public void TheInfoButtonFlipsToTheDescriptionAndBack() => WithAna(() =>
        {
            App.Tap("cardButton");
            App.Tap("btnDiscounts");
            // Index 1 is the first held voucher, after today's card.
            var card = Vouchers()[1];
            var button = App.Device.Invoke(() => In<View>(card, Jalbevia.Droid.Resource.Id.VoucherButtonView));

            App.Device.Tap(button);
            var screen = App.Screen();
            Assert.Contains("Vale de desconto de 5 € ganho com as compras de ontem.", screen);
            // The first tap shows the voucher's description and hides the details block. The
            // second tap must bring back the value and the toggle and hide the text again.
            Assert.Equal(ViewStates.Gone, App.Device.Invoke(() => In<View>(card, Jalbevia.Droid.Resource.Id.VoucherDetailsView).Visibility));

            App.Device.Tap(button);
            App.Screen();
            Assert.Equal("5,00€", App.Device.Invoke(() => In<TextView>(card, Jalbevia.Droid.Resource.Id.VoucherDetailsValueView).Text));
            Assert.Equal(ViewStates.Gone, App.Device.Invoke(() => In<View>(card, Jalbevia.Droid.Resource.Id.VoucherTextView).Visibility));
            Assert.Equal(ViewStates.Visible, App.Device.Invoke(() => In<View>(card, Jalbevia.Droid.Resource.Id.VoucherToggleView).Visibility));
        });

        [Fact]
        public void SelectingASecondVoucherUnselectsTheFirstAndActivatesIt() => WithAna(() =>
        {
            App.Tap("cardButton");
            App.Tap("btnDiscounts");
            var toggles = App.Device.Invoke(() => Vouchers().Skip(1).Select(c => In<CheckBox>(c, Jalbevia.Droid.Resource.Id.VoucherToggleView)).ToList());
            var loyalty = App.Manager.LoyaltyManager;
            // Remembers the voucher that is active before the test, so the finally block can
            // reactivate it and leave the shared back end as the other tests expect.
            int first = loyalty.GetClientVouchers(true).First(v => !v.INACTIVO).COD_VALE;
            try
            {
                Assert.Equal(1, App.Device.Invoke(() => toggles.Count(t => t.Checked)));
                var firstToggle = App.Device.Invoke(() => toggles.Single(t => t.Checked));
                var second = App.Device.Invoke(() => toggles.First(t => !t.Checked));
                App.Device.Tap(second);
                App.Screen();

                Assert.Equal(new[] { second }, App.Device.Invoke(() => toggles.Where(t => t.Checked).ToList()));
                // Besides the screen, the back end must now hold exactly one active voucher, and
                // it must not be the first one.
                Assert.Single(loyalty.GetClientVouchers(true), v => !v.INACTIVO && v.COD_VALE != first);

                // Flipping the first card's info and back leaves the choice as it is.
                var firstButton = App.Device.Invoke(() => In<View>(Vouchers()[toggles.IndexOf(firstToggle) + 1], Jalbevia.Droid.Resource.Id.VoucherButtonView));
                App.Device.Tap(firstButton);
                App.Screen();
                App.Device.Tap(firstButton);
                App.Screen();
                Assert.Equal(new[] { second }, App.Device.Invoke(() => toggles.Where(t => t.Checked).ToList()));
            }
            finally
            {
                loyalty.ActiveVoucher(first);
            }
        });

        [Fact]
        public void APromotionCodeRedeemedInTheProfileAppearsOnTheDiscountsPage() => WithAna(() =>
        {
            // Adds a promotion worth 7 whose only code, CARTAO-0001, is mapped to null, to be
            // redeemed from the profile page.
            App.Backend.Loyalty.Promotions.Add(new LoyaltyPromotion
            {
                COD_PROMO = 90, NOME = "Cartão", DESCRICAO = "7 € de desconto do teste do cartão.", TEXTO_VALE = "Vale do cartão",
                VALOR = 7, COD_TIPOVALE = 1, ValidDays = 10, LimitPerClient = 1, Codes = new Dictionary<string, long?> { { "CARTAO-0001", null } }
            });
            App.Tap("cardButton");
            App.Tap("btnDiscounts");
            // The count includes today's card.
            int before = Vouchers().Count;

            App.Tap("profileButton");
            App.Tap("ProfilePromotionView");
            App.Device.Type("ProfilePromotion_CodeView", "CARTAO-0001");
            App.Tap("ProfilePromotion_NextView");
            Assert.Contains("Vale adicionado com sucesso.", App.Screen());
            App.Device.PressDialogButton("OK");
            var screen = App.Screen();

            Assert.Equal(before + 1, Vouchers().Count);
            Assert.Contains("7,00€", screen);
            // The badge counts held vouchers only, so after one more voucher it equals the old
            // card count. For example, 4 held vouchers give 5 cards before; afterwards there are 6
            // cards and the badge shows 5.
            Assert.Matches($"txtDiscountsBadge[^\\n]*\"{before}\"", screen);
        });
    }
}
