/*
 * Shows one of two panels depending on whether a client is logged in, and routes its buttons to
 * the login, personal data and promotion screens. ShowClientState picks the panel and the header
 * title. It runs when the view is created and again after a logout finishes. The logout runs off
 * the UI thread and then refreshes the panels in place instead of navigating away. Button handlers
 * are attached in OnStart and detached in OnStop.
 */
using System;

using Android.OS;
using Android.Views;
using Android.Widget;

using RestaurantApp;
using Jalbevia.Droid.Code.Authentication;

namespace Jalbevia.Droid.Code.Profile
{
    /// <summary>
    /// The client's profile: with no client logged in it leads to the login steps; with one it
    /// offers the personal data, the promotions and the logout.
    /// </summary>
    public class ProfileFragment : Fragment
    {
        #region Override

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_profile, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // Assumes it is hosted by RootActivity; any other host makes mainActivity null.
            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.ToggleBackVisibility(false);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(true);
            mainActivity.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Profile);
            // The header title is set in ShowClientState rather than here, because it depends on
            // the login state.
            ShowClientState();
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

        private View LoggedOutView => View?.FindViewById(Resource.Id.ProfileLoggedOutView);
        private View LoggedInView => View?.FindViewById(Resource.Id.ProfileLoggedInView);
        private Button LoginView => View?.FindViewById<Button>(Resource.Id.ProfileLoginView);
        private Button DataView => View?.FindViewById<Button>(Resource.Id.ProfileDataView);
        private Button PromotionView => View?.FindViewById<Button>(Resource.Id.ProfilePromotionView);
        private Button LogoutView => View?.FindViewById<Button>(Resource.Id.ProfileLogoutView);

        #endregion

        #region Methods

        /// <summary>
        /// A logged client is greeted by name in the header and sees the profile options; otherwise
        /// the header reads "Perfil" and only the login is offered.
        /// </summary>
        private void ShowClientState()
        {
            // Both panels are always set, one visible and one gone, so a state change never leaves
            // both panels showing.
            bool logged = DroidManager.GetInstance().UserLogged;
            var mainActivity = Activity as RootActivity;
            if (logged)
            {
                mainActivity.HeaderComponent.SetTitle();
            }
            else
            {
                mainActivity.HeaderComponent.SetTitle("Perfil");
            }
            LoggedInView.Visibility = logged ? ViewStates.Visible : ViewStates.Gone;
            LoggedOutView.Visibility = logged ? ViewStates.Gone : ViewStates.Visible;
        }

        #endregion

        #region Listeners

        /// <summary>
        /// Detaching first keeps one handler per button across repeated starts. All four buttons
        /// are wired whatever the state, since a Gone panel's buttons receive no taps.
        /// </summary>
        private void SubscribeEvents()
        {
            UnsubscribeEvents();
            LoginView.Click += LoginViewClickEvent;
            DataView.Click += DataViewClickEvent;
            PromotionView.Click += PromotionViewClickEvent;
            LogoutView.Click += LogoutViewClickEvent;
        }

        private void UnsubscribeEvents()
        {
            LoginView.Click -= LoginViewClickEvent;
            DataView.Click -= DataViewClickEvent;
            PromotionView.Click -= PromotionViewClickEvent;
            LogoutView.Click -= LogoutViewClickEvent;
        }

        /// <summary>
        /// Opens the phone-number step, the first of the login steps.
        /// </summary>
        private void LoginViewClickEvent(object sender, EventArgs e)
        {
            RequestNavigationTo(new AuthenticationPhoneNumberFragment(), Resource.Id.pagerItemContainer);
        }

        private void DataViewClickEvent(object sender, EventArgs e)
        {
            RequestNavigationTo(new ProfileDataFragment(), Resource.Id.pagerItemContainer);
        }

        private void PromotionViewClickEvent(object sender, EventArgs e)
        {
            RequestNavigationTo(new ProfilePromotionFragment(), Resource.Id.pagerItemContainer);
        }

        /// <summary>
        /// The loading indicator stays up until UserLogout returns. ShowClientState then runs on
        /// the UI thread and reads the login state again to pick the panel.
        /// </summary>
        private void LogoutViewClickEvent(object sender, EventArgs e)
        {
            ShowLoading();
            RunInBackground(() =>
            {
                DroidManager.GetInstance().UserLogout();
                RunOnUIThread(() =>
                {
                    HideLoading();
                    ShowClientState();
                });
            });
        }

        #endregion
    }
}
