using Android.OS;
using Android.Views;
using Android.Widget;
using MAUIUtils.Platforms.Utils;
using RestaurantApp;
using System.Collections.Generic;
using System.Linq;

namespace Jalbevia.Droid.Code.Stores
{
    /// <summary>
    /// List of the stores, nearest first when the device knows where it is, else in the order the
    /// back end gives.
    /// </summary>
    public class StoresFragment : Fragment
    {
        #region Properties

        private LinearLayout StoresView => View?.FindViewById<LinearLayout>(Resource.Id.storesContainer);

        #endregion

        #region Networking

        private void LoadData()
        {
            IEnumerable<StoreL> stores = DroidManager.GetInstance()?.LoyaltyManager?.GetStores() ?? new List<StoreL>();

            // Without permission this asks for it and gives null; the list then keeps its order.
            var activity = Activity;
            var location = activity == null ? null : LocationUtils.GetLastKnownLocation(activity);
            if (location != null)
            {
                var current = new RestaurantApp.GoogleMapPlaceAPI.Location() { lat = location.Latitude, lng = location.Longitude };
                // OrderBy is stable, so stores at the same distance keep the back end's order.
                stores = stores.OrderBy(store => store.GetDistance(current)).ToList();
            }

            RunOnUIThread(() =>
            {
                HideLoading();
                ApplyData(stores);
            });
        }

        #endregion

        #region ViewBinding

        private void ApplyData(IEnumerable<StoreL> stores)
        {
            // OnStart loads again on every start, so the rows are cleared first.
            StoresView.RemoveAllViews();

            foreach (var store in stores)
            {
                View item = LayoutInflater.Inflate(Resource.Layout.item_store, null, false);
                item.FindViewById<TextView>(Resource.Id.txtStoreName).Text = store.nome;
                item.FindViewById<TextView>(Resource.Id.txtStoreAddress).Text = store.morada;
                item.FindViewById<TextView>(Resource.Id.txtStoreSchedule).Text = store.horario;
                StoresView.AddView(item);
            }
        }

        #endregion

        #region Override

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_stores, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle("Lojas");
            mainActivity.HeaderComponent.ToggleBackVisibility(false);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(true);
            mainActivity.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Stores);
        }

        public override void OnStart()
        {
            base.OnStart();

            ShowLoading();
            RunInBackground(LoadData);
        }

        #endregion
    }
}
