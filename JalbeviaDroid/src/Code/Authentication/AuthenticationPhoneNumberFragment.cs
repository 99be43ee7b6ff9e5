/*
 * Collects the phone number as the first login step and passes the trimmed number to the password
 * step. The header shows the back button and hides the inbox, and the footer keeps Profile
 * selected. The text and button listeners are attached only between OnStart and OnStop.
 */
using System;

using Android.OS;
using Android.Views;
using Android.Widget;

namespace Jalbevia.Droid.Code.Authentication
{
    /// <summary>
    /// Login step asking the client's phone number; the next step asks its password.
    /// </summary>
    public class AuthenticationPhoneNumberFragment : Fragment
    {
        #region Override

        /// <summary>
        /// Inflates the view without attaching it, because the fragment host adds the returned view
        /// to the container itself.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_authentication_phone_number, container, false);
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

        private EditText PhoneNumberView => View?.FindViewById<EditText>(Resource.Id.AuthenticationPhoneNumberView);
        private Button NextView => View?.FindViewById<Button>(Resource.Id.AuthenticationPhoneNumberNextView);

        #endregion

        #region Listeners

        /// <summary>
        /// Detaching first keeps one handler per event even if OnStart runs twice without OnStop.
        /// Removing a handler that was never added does nothing.
        /// </summary>
        private void SubscribeEvents()
        {
            UnsubscribeEvents();
            PhoneNumberView.TextChanged += PhoneNumberViewTextChangedEvent;
            NextView.Click += NextViewClickEvent;
        }

        private void UnsubscribeEvents()
        {
            PhoneNumberView.TextChanged -= PhoneNumberViewTextChangedEvent;
            NextView.Click -= NextViewClickEvent;
        }

        /// <summary>
        /// Example: typing "  " keeps the button hidden, and typing "123" shows it.
        /// </summary>
        private void PhoneNumberViewTextChangedEvent(object sender, Android.Text.TextChangedEventArgs e)
        {
            // The button shows once a number is typed, so an empty number cannot go on.
            NextView.Visibility = string.IsNullOrWhiteSpace(PhoneNumberView.Text) ? ViewStates.Gone : ViewStates.Visible;
        }

        private void NextViewClickEvent(object sender, EventArgs e)
        {
            // Trim drops surrounding spaces, so " 123 " reaches the password step as "123".
            RequestNavigationTo(new AuthenticationPasswordFragment(PhoneNumberView.Text.Trim()), Resource.Id.pagerItemContainer);
        }

        #endregion
    }
}
