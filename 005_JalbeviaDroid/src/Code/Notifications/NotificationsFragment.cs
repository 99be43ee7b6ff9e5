using Android.OS;
using Android.Views;
using Android.Widget;

namespace Jalbevia.Droid.Code.Notifications
{
    /// <summary>
    /// The client's inbox messages.
    /// </summary>
    public class NotificationsFragment : Fragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return new LinearLayout(Context);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle("Notificações");
            mainActivity.HeaderComponent.ToggleBackVisibility(true);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(false);
        }
    }
}
