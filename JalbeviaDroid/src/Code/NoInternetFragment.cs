/*
 * Screen shown without a connection. It inflates its layout, resets the RootActivity header title,
 * hides the back and notification controls, and its action button returns navigation through the
 * host. The click handler is attached in OnStart and removed in OnStop, so it is live only while
 * the fragment is started.
 */
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Jalbevia.Droid.Code
{
    public class NoInternetFragment : Fragment
    {
        #region Override

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_mobile_no_internet, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // Requires a RootActivity host, since any other host makes this null.
            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle();
            mainActivity.HeaderComponent.ToggleBackVisibility(false);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(false, false);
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

        #endregion

        #region Properties

        private Button ActionView
        {
            get
            {
                return View?.FindViewById<Button>(Resource.Id.btAction);
            }
        }

        #endregion

        #region Listeners
        private void SubscribeEvents()
        {
            // Removing first keeps repeated starts from stacking handlers.
            UnsubscribeEvents();
            ActionView.Click += ActionViewClickEvent;
        }

        private void UnsubscribeEvents()
        {
            ActionView.Click -= ActionViewClickEvent;
        }

        private void ActionViewClickEvent(object sender, System.EventArgs e)
        {
            // Uses the activity's return logic, so when this is the only entry the activity
            // closes, with confirmation if logged in.
            RequestReturnNavigation();
        }

        #endregion
    }
}
