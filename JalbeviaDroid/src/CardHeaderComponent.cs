/*
 * Drives a header of three tab buttons found inside a given root view. The constructor wires each
 * button's click to raise PageSelected with that button's page, but a click does not restyle
 * anything itself. The owner calls SetPage, which returns every button to its idle style and then
 * marks the chosen one with the selected background, the medium font and the highlighted text
 * color. SetPage then refreshes the discounts badge from the loyalty voucher list. Views are
 * looked up by id on each access rather than cached.
 */
using System;
using System.Linq;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content.Resources;

namespace Jalbevia.Droid
{
    public class CardHeaderComponent
    {

        /// <summary>
        /// Text colors for unselected buttons (idle) and for the selected button (highlighted).
        /// </summary>
        private const string IdleColor = "#FFA0A0A0";
        private const string HighlightedColor = "#FF606060";
        public enum Pages { NotSpecified = 0, MyCard = 1, Discounts = 2, History = 3 }

        public event System.EventHandler<Pages> PageSelected;
        private View RootView { get; set; }
        /// <summary>
        /// Each access runs FindViewById again on RootView, so these properties always reflect the
        /// current view tree.
        /// </summary>
        private Button MineView => RootView?.FindViewById<Button>(Resource.Id.btnMine);
        private TextView DiscountsBadgeView => RootView?.FindViewById<TextView>(Resource.Id.txtDiscountsBadge);
        private Button DiscountsView => RootView?.FindViewById<Button>(Resource.Id.btnDiscounts);
        private Button HistoryView => RootView?.FindViewById<Button>(Resource.Id.btnHistory);
        /// <summary>
        /// Starts as NotSpecified, the enum's zero default, so the first SetPage with a real page
        /// is not skipped by the equality check.
        /// </summary>
        public Pages CurrentPage { get; private set; }

        private void ResetButtons()
        {
            ResetButton(MineView);
            ResetButton(DiscountsView);
            ResetButton(HistoryView);
        }
        private void ResetButton(Button button)
        {
            button.SetBackgroundResource(Resource.Drawable.card_frame_header_item_background);
            button.Typeface = Typeface.Create(ResourcesCompat.GetFont(RootView.Context, Resource.Font.edmondsans_regular), TypefaceStyle.Normal);
            button.SetTextColor(Color.ParseColor(IdleColor));
        }

        public void SetPage(Pages page)
        {
            // Returning early skips both the restyle and the badge refresh when the page is
            // unchanged.
            if (page == CurrentPage)
                return;

            // Every button is reset first, so only the newly chosen button keeps the selected
            // style.
            ResetButtons();

            CurrentPage = page;

            Button currentButton = null;
            switch (CurrentPage)
            {
                case Pages.MyCard: currentButton = MineView; break;
                case Pages.Discounts: currentButton = DiscountsView; break;
                case Pages.History: currentButton = HistoryView; break;
            }
            currentButton.SetBackgroundResource(Resource.Drawable.card_frame_header_item_background_selected);
            currentButton.Typeface = Typeface.Create(ResourcesCompat.GetFont(RootView.Context, Resource.Font.edmondsans_medium), TypefaceStyle.Normal);
            currentButton.SetTextColor(Color.ParseColor(HighlightedColor));

            SetDiscountsCount();
        }

        private void SetDiscountsCount()
        {
            // A null voucher list counts as zero.
            int count = Code.DroidManager.GetInstance().LoyaltyManager.GetClientVouchers()?.Count() ?? 0;
            // The badge appears only for two or more vouchers and shows at most 99. For example, 1
            // hides it, 5 shows "5" and 150 shows "99".
            if (count < 2)
            {
                DiscountsBadgeView.Visibility = ViewStates.Gone;
                return;
            }

            DiscountsBadgeView.Visibility = ViewStates.Visible;
            DiscountsBadgeView.Text = Math.Min(99, count).ToString("F0");
        }

        private void InvokePageSelected(Pages page)
        {
            // Clicking the tab that is already current raises nothing. The event does not change
            // CurrentPage, so a listener must call SetPage to move the highlight.
            if (page == CurrentPage)
                return;

            this.PageSelected?.Invoke(this, page);
        }

        #region Callbacks

        private void MineViewClickEvent(object sender, System.EventArgs e) => InvokePageSelected(Pages.MyCard);
        private void DiscountsViewClickEvent(object sender, System.EventArgs e) => InvokePageSelected(Pages.Discounts);
        private void HistoryViewClickEvent(object sender, System.EventArgs e) => InvokePageSelected(Pages.History);

        #endregion


        #region Constructors

        public CardHeaderComponent(View rootView)
        {
            // The three buttons must exist under rootView, because the click subscriptions below
            // dereference them straight away.
            RootView = rootView ?? throw new System.ArgumentNullException(nameof(rootView));

            MineView.Click += MineViewClickEvent;
            DiscountsView.Click += DiscountsViewClickEvent;
            HistoryView.Click += HistoryViewClickEvent;
        }

        #endregion
    }
}
