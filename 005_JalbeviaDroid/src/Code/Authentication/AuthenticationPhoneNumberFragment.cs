using Android.OS;
using Android.Views;
using Android.Widget;

namespace Jalbevia.Droid.Code.Authentication
{
    /// <summary>
    /// Login step asking the client's phone number.
    /// </summary>
    public class AuthenticationPhoneNumberFragment : Fragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return new LinearLayout(Context);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle("Entrar");
            mainActivity.HeaderComponent.ToggleBackVisibility(true);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(false);
            mainActivity.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Profile);
        }
    }
}
