/*
 * Shows the logged-in client's loyalty card as three pages chosen from a card header, or a login
 * prompt when no client is logged in. OnViewCreated builds the header and opens the starting page.
 * Each page switch runs ShowPage, which fetches only that page's data in the background and then
 * fills the matching section on the UI thread. Voucher rows are built as VoucherComponent objects
 * and kept in VoucherCards until the list is rebuilt or the view is destroyed. Choosing an
 * inactive voucher activates it through the loyalty manager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.OS;
using Android.Views;
using Android.Widget;
using RestaurantApp;

namespace Jalbevia.Droid.Code.Card
{
    /// <summary>
    /// The client's loyalty card: my card, discounts and history, switched by the card header.
    /// With no client logged in it offers the Profile login instead.
    /// </summary>
    public class CardFragment : Fragment
    {
        /// <summary>
        /// The parameterless constructor leaves Page at its default, MyCard.
        /// </summary>
        public CardFragment()
        {
        }

        public CardFragment(CardHeaderComponent.Pages page)
        {
            Page = page;
        }

        /// <summary>
        /// The page shown first.
        /// </summary>
        public CardHeaderComponent.Pages Page { get; private set; } = CardHeaderComponent.Pages.MyCard;

        /// <summary>
        /// Stays null while no client is logged in, because OnViewCreated returns before creating
        /// it. The event methods check it for that reason.
        /// </summary>
        private CardHeaderComponent CardHeader { get; set; }

        /// <summary>
        /// The voucher cards shown; each is released when its view goes.
        /// </summary>
        private List<VoucherComponent> VoucherCards { get; } = new List<VoucherComponent>();

        #region UI Methods

        View LoginView => View?.FindViewById(Resource.Id.Card_LoginView);
        Button LoginButtonView => View?.FindViewById<Button>(Resource.Id.Card_LoginButtonView);
        LinearLayout HeaderView => View?.FindViewById<LinearLayout>(Resource.Id.Card_HeaderView);
        View MineView => View?.FindViewById(Resource.Id.Card_MineView);
        TextView NumberView => View?.FindViewById<TextView>(Resource.Id.Card_NumberView);
        TextView NameView => View?.FindViewById<TextView>(Resource.Id.Card_NameView);
        TextView PointsView => View?.FindViewById<TextView>(Resource.Id.Card_PointsView);
        View DiscountsView => View?.FindViewById(Resource.Id.Card_DiscountsView);
        LinearLayout DiscountsListView => View?.FindViewById<LinearLayout>(Resource.Id.Card_DiscountsListView);
        View HistoryView => View?.FindViewById(Resource.Id.Card_HistoryView);
        LinearLayout HistoryListView => View?.FindViewById<LinearLayout>(Resource.Id.Card_HistoryListView);

        #endregion

        #region Events

        /// <summary>
        /// Runs from OnStart, after OnViewCreated has had its chance to create CardHeader, so the
        /// header event is wired only when the header exists. Detaching first keeps one handler per
        /// event across repeated starts.
        /// </summary>
        void SubscribeEvents()
        {
            UnsubscribeEvents();

            LoginButtonView.Click += LoginButtonViewClickEvent;
            if (CardHeader != null)
            {
                CardHeader.PageSelected += CardHeaderPageSelectedEvent;
            }
        }

        void UnsubscribeEvents()
        {
            LoginButtonView.Click -= LoginButtonViewClickEvent;
            if (CardHeader != null)
            {
                CardHeader.PageSelected -= CardHeaderPageSelectedEvent;
            }
        }

        /// <summary>
        /// Opens Profile, whose logged-out panel leads to the login steps.
        /// </summary>
        void LoginButtonViewClickEvent(object sender, EventArgs e)
        {
            RequestNavigationTo(new Profile.ProfileFragment(), Resource.Id.pagerItemContainer);
        }

        void CardHeaderPageSelectedEvent(object sender, CardHeaderComponent.Pages page)
        {
            ShowPage(page);
        }

        void VoucherSelectedEvent(object sender, ClientVoucher voucher)
        {
            // Showing the active voucher checks it too; only a newly chosen one is sent.
            if (voucher == null || !voucher.INACTIVO)
                return;

            // The activation call runs off the UI thread. A voucher with a COD_PROMO goes through
            // ActivePromotionVoucher and any other through ActiveVoucher. Only a true result marks
            // the voucher active.
            RunInBackground(() =>
            {
                var loyalty = DroidManager.GetInstance().LoyaltyManager;
                if (voucher.COD_PROMO != null ? loyalty.ActivePromotionVoucher(voucher.COD_VALE) : loyalty.ActiveVoucher(voucher.COD_VALE))
                {
                    voucher.INACTIVO = false;
                }
            });
        }

        #endregion

        #region Pages

        /// <summary>
        /// Loads the page's data off the UI thread, then selects the tab and shows the page.
        /// </summary>
        void ShowPage(CardHeaderComponent.Pages page)
        {
            ShowLoading();

            RunInBackground(() =>
            {
                // Only the chosen page's variables get values and the others stay null. This is
                // harmless, because the second switch passes each page only its own data.
                var loyalty = DroidManager.GetInstance().LoyaltyManager;
                LoyaltyClient card = null;
                int? points = null;
                VouchersObject vouchers = null;
                List<LoyaltyTransaction> transactions = null;

                switch (page)
                {
                    case CardHeaderComponent.Pages.MyCard:
                        card = loyalty.GetCardInfo();
                        points = loyalty.Getpoints();
                        break;
                    case CardHeaderComponent.Pages.Discounts:
                        vouchers = loyalty.GetClientVouchersObject(true);
                        break;
                    case CardHeaderComponent.Pages.History:
                        transactions = loyalty.GetTransactions();
                        break;
                }

                // Views are touched only inside this callback, after the fetch has finished.
                RunOnUIThread(() =>
                {
                    HideLoading();

                    // Example: choosing History hides MineView and DiscountsView, shows
                    // HistoryView and passes the transactions to SetHistory.
                    CardHeader.SetPage(page);
                    MineView.Visibility = page == CardHeaderComponent.Pages.MyCard ? ViewStates.Visible : ViewStates.Gone;
                    DiscountsView.Visibility = page == CardHeaderComponent.Pages.Discounts ? ViewStates.Visible : ViewStates.Gone;
                    HistoryView.Visibility = page == CardHeaderComponent.Pages.History ? ViewStates.Visible : ViewStates.Gone;

                    switch (page)
                    {
                        case CardHeaderComponent.Pages.MyCard: SetMine(card, points); break;
                        case CardHeaderComponent.Pages.Discounts: SetDiscounts(vouchers); break;
                        case CardHeaderComponent.Pages.History: SetHistory(transactions); break;
                    }
                });
            });
        }

        /// <summary>
        /// A missing card leaves the number line as "Cartão n.º " with an empty name. Missing
        /// points read as "0 pontos".
        /// </summary>
        void SetMine(LoyaltyClient card, int? points)
        {
            NumberView.Text = $"Cartão n.º {card?.CodCartao}";
            NameView.Text = card?.Nome;
            PointsView.Text = $"{points.GetValueOrDefault()} pontos";
        }

        void SetDiscounts(VouchersObject vouchers)
        {
            // Releasing the old components before removing their views keeps VoucherCards in step
            // with the rows on screen.
            ReleaseVoucherCards();
            DiscountsListView.RemoveAllViews();

            // The voucher of today's purchases comes first; without one, its place explains when
            // it arrives.
            var pending = vouchers?.VoucherUnderConstruction;
            // The first row is always added. It shows the building voucher only when
            // ComprasAcumuladasDia is above zero, so a pending voucher at zero gets the same
            // SetVoucher(null) row as no pending voucher at all.
            var first = AddVoucherView();
            if (pending != null && pending.ComprasAcumuladasDia > 0)
            {
                first.SetBuildingVoucher(pending);
            }
            else
            {
                first.SetVoucher(null);
            }

            foreach (var voucher in vouchers?.Vouchers ?? new List<ClientVoucher>())
            {
                var component = AddVoucherView();
                // Only the client's own vouchers get a VoucherSelected handler; the first row
                // never does.
                component.VoucherSelected += VoucherSelectedEvent;
                component.SetVoucher(voucher);
            }
        }

        /// <summary>
        /// Inflating with the list as parent but without attaching gives the row the list's layout
        /// parameters, and AddView then attaches it once. Every component goes into VoucherCards so
        /// that ReleaseVoucherCards can reach it.
        /// </summary>
        VoucherComponent AddVoucherView()
        {
            var view = LayoutInflater.Inflate(Resource.Layout.voucher_component, DiscountsListView, false);
            DiscountsListView.AddView(view);
            var card = new VoucherComponent(view);
            VoucherCards.Add(card);
            return card;
        }

        /// <summary>
        /// Clearing the list after the loop means each component is released only once.
        /// </summary>
        void ReleaseVoucherCards()
        {
            foreach (var card in VoucherCards)
            {
                card.Release();
            }
            VoucherCards.Clear();
        }

        void SetHistory(List<LoyaltyTransaction> transactions)
        {
            // Removes rows from an earlier visit to the page before new ones are added.
            HistoryListView.RemoveAllViews();

            // A null history and an empty history both show the same single placeholder line.
            if (transactions == null || transactions.Count == 0)
            {
                HistoryListView.AddView(new TextView(Context) { Text = "Ainda não tens movimentos no cartão." });
                return;
            }

            // The pt-PT culture formats the paid value as euros with a decimal comma, so 12.5
            // prints as "12,50 €".
            var culture = new CultureInfo("pt-PT");
            foreach (var transaction in transactions)
            {
                HistoryListView.AddView(new TextView(Context)
                {
                    Text = $"{transaction.DATAHORA:dd.MM.yyyy} · {transaction.LOJA} · {transaction.Valor_pago.ToString("C", culture)} · +{transaction.Pontos} pontos"
                });
            }
        }

        #endregion

        #region Fragment

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_card, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle("Cartão");
            mainActivity.HeaderComponent.ToggleBackVisibility(false);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(true);
            mainActivity.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Card);

            // With no client logged in, only the login view is shown and nothing loads, so
            // CardHeader stays null.
            if (!DroidManager.GetInstance().UserLogged)
            {
                LoginView.Visibility = ViewStates.Visible;
                return;
            }

            // The header layout is inflated into HeaderView and wrapped by CardHeaderComponent
            // before ShowPage runs, since ShowPage calls SetPage on it.
            HeaderView.AddView(LayoutInflater.Inflate(Resource.Layout.card_header_component, HeaderView, false));
            HeaderView.Visibility = ViewStates.Visible;
            CardHeader = new CardHeaderComponent(HeaderView);
            ShowPage(Page);
        }

        public override void OnStart()
        {
            base.OnStart();
            SubscribeEvents();
        }

        public override void OnStop()
        {
            UnsubscribeEvents();
            base.OnStop();
        }

        /// <summary>
        /// Releases the voucher components before base.OnDestroyView runs, while their views still
        /// exist.
        /// </summary>
        public override void OnDestroyView()
        {
            ReleaseVoucherCards();
            base.OnDestroyView();
        }

        #endregion
    }
}
