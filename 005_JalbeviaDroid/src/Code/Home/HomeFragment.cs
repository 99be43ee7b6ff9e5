using Android.OS;
using Android.Views;
using Android.Widget;

namespace Jalbevia.Droid.Code.Home
{
    /// <summary>
    /// Home screen of the app.
    /// </summary>
    public class HomeFragment : Fragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return new LinearLayout(Context);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle();
            mainActivity.HeaderComponent.ToggleBackVisibility(false);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(true);
            mainActivity.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Home);
        }
    }
}
