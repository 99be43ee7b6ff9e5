/*
 * Lists the brands that have a delivery URL as buttons, each of which opens that URL outside the
 * app. OnStart shows a loading indicator and runs LoadData on a background task. LoadData then
 * moves back to the UI thread, hides the indicator, and either requests the no-internet screen
 * (when no data came back) or passes the brands to ApplyData. ApplyData rebuilds the button list,
 * and each button's Tag carries its URL to the shared click handler.
 */
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using MAUIUtils.Platforms.Utils;
using RestaurantApp;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using static Jalbevia.Droid.Code.Activity;
using Logging;

namespace Jalbevia.Droid.Code.Order
{
    public class OrderFragment : Fragment
    {
        LinearLayout ItemsContainer => View?.FindViewById<LinearLayout>(Resource.Id.orderItemsContainer);

        System.Collections.Generic.IEnumerable<RestaurantApp.BrandL> Brands { get; set; }

        void LoadData()
        {
            var restManager = DroidManager.GetInstance();

            // If the manager or its brand list is missing, the null-conditional chain leaves
            // brands null. The Where is deferred, so the URL filter actually runs when ApplyData
            // enumerates it on the UI thread.
            var brands = restManager.LoyaltyManager?.GetSBrands()?.Where(q => !String.IsNullOrEmpty(q.URL_Delivery));

            // LoadData runs on a pool thread through Task.Run, so all view and navigation work is
            // posted here.
            RunOnUIThread(() =>
            {
                HideLoading();

                // Null means nothing could be loaded. An empty filtered result is caught in
                // ApplyData and leads to the same navigation.
                if (brands == null)
                {
                    RequestNavigationTo(new NoInternetFragment(), Resource.Id.content_frame, true, TransitionAnimations.SlideOut);
                    return;
                }

                ApplyData(brands);
            });
        }

        void ApplyData(System.Collections.Generic.IEnumerable<RestaurantApp.BrandL> brands)
        {
            Brands = brands;

            if (Brands == null || !Brands.Any())
            {
                RequestNavigationTo(new NoInternetFragment(), Resource.Id.content_frame, true, TransitionAnimations.SlideOut);
                return;
            }

            // OnStart reloads on every start, so clearing first keeps buttons from being added
            // twice.
            ItemsContainer.RemoveAllViews();

            foreach (var brand in Brands)
            {
                // The item is inflated without a parent, so its layout parameters are assigned
                // explicitly below.
                View crtItem = LayoutInflater.Inflate(Resource.Layout.item_order, null, false);

                Button orderButton = crtItem.FindViewById<Button>(Resource.Id.orderButton);
                // The click handler reads this URL back from the Tag.
                orderButton.Tag = brand.URL_Delivery;
                orderButton.Text = brand.Nome;
                orderButton.Click += ItemButtonClickEvent;

                crtItem.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)ScreenUtils.GetPixels(65));

                ItemsContainer.AddView(crtItem);
            }
        }

        private void ItemButtonClickEvent(object sender, EventArgs e)
        {
            try
            {
                var button = sender as Button;
                if (button == null) return;

                // Tag is cast to string and parsed. Any exception from the cast, the parse or
                // StartActivity is logged and not rethrown.
                Android.Net.Uri uriUrl = Android.Net.Uri.Parse((string)button.Tag);
                Android.Content.Intent launchBrowser = new Android.Content.Intent(Android.Content.Intent.ActionView, uriUrl);
                StartActivity(launchBrowser);
            }
            catch(Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "OrderFragment->ItemButtonClickEvent");
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_order, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // The host must be a RootActivity, because the as-cast gives null otherwise.
            var act = Activity as RootActivity;

            act.HeaderComponent.SetTitle(null);
            act.HeaderComponent.ToggleBackVisibility(false);
            act.HeaderComponent.ToggleNotificationVisibility(true);

            act.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Order);
        }


        public override void OnStart()
        {
            base.OnStart();

            ShowLoading();
            Task.Run(LoadData);
        }
    }
}
