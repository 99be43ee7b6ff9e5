using Android.OS;
using Android.Views;
using Android.Widget;

namespace Jalbevia.Droid.Code.Stores
{
    /// <summary>
    /// List of the stores.
    /// </summary>
    public class StoresFragment : Fragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return new LinearLayout(Context);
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
    }
}
