using System;

using Android.OS;
using Android.Views;
using Android.Widget;

using MAUIUtils.Platforms.Utils;

namespace Jalbevia.Droid.Code.Authentication
{
    /// <summary>
    /// Login step asking the password of the phone number. A refused login is said in a dialog;
    /// an accepted one goes back to the Profile tab, past both login steps.
    /// </summary>
    public class AuthenticationPasswordFragment : Fragment
    {
        public AuthenticationPasswordFragment(string phoneNumber)
        {
            PhoneNumber = phoneNumber;
        }

        private string PhoneNumber { get; set; }

        #region Override

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_authentication_password, container, false);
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

        private EditText PasswordView => View?.FindViewById<EditText>(Resource.Id.AuthenticationPasswordView);
        private Button NextView => View?.FindViewById<Button>(Resource.Id.AuthenticationPasswordNextView);

        #endregion

        #region Methods

        private void HandleLoginResult(bool successful)
        {
            if (!successful)
            {
                DialogUtils.ShowDialog(Activity, "Dados inválidos", "O número de telemóvel ou a palavra-passe não estão corretos.");
                return;
            }

            // Both login steps leave the back stack, so the Profile tab below them shows again,
            // now with the client logged in. The activity is kept because the first pop detaches
            // this fragment.
            var activity = Activity as Activity;
            activity.RequestReturnNavigation(true);
            activity.RequestReturnNavigation(true);
        }

        #endregion

        #region Listeners

        private void SubscribeEvents()
        {
            UnsubscribeEvents();
            PasswordView.TextChanged += PasswordViewTextChangedEvent;
            NextView.Click += NextViewClickEvent;
        }

        private void UnsubscribeEvents()
        {
            PasswordView.TextChanged -= PasswordViewTextChangedEvent;
            NextView.Click -= NextViewClickEvent;
        }

        private void PasswordViewTextChangedEvent(object sender, Android.Text.TextChangedEventArgs e)
        {
            NextView.Visibility = string.IsNullOrEmpty(PasswordView.Text) ? ViewStates.Gone : ViewStates.Visible;
        }

        private void NextViewClickEvent(object sender, EventArgs e)
        {
            // The password is read here on the UI thread; the login call runs off it.
            string password = PasswordView.Text;

            ShowLoading();
            RunInBackground(() =>
            {
                bool successful = DroidManager.GetInstance().LoyaltyManager.LoginWithPhone(PhoneNumber, password);
                RunOnUIThread(() =>
                {
                    HideLoading();
                    HandleLoginResult(successful);
                });
            });
        }

        #endregion
    }
}
