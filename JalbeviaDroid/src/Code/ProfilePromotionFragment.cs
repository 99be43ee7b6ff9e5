/*
 * Lets the user type a promotion code and submit it to the loyalty manager, with the submit button
 * shown only while the field has text. A click shows a loading indicator and runs the submission
 * on a background task. The task then returns to the UI thread to hide the loading indicator and
 * show a dialog matched to the result. A successful code also navigates to the card's discounts
 * page. The handlers are attached in OnStart and detached in OnStop.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

using MAUIUtils.Platforms.Utils;
using static RestaurantApp.Loyalty;
using Jalbevia.Droid.Code.Card;

namespace Jalbevia.Droid.Code
{
    public class ProfilePromotionFragment : Fragment
    {
        #region UI Methods

        /// <summary>
        /// Looked up again on every access, so this is null whenever the fragment has no view.
        /// </summary>
        EditText CodeView => View?.FindViewById<EditText>(Resource.Id.ProfilePromotion_CodeView);
        Button NextView => View?.FindViewById<Button>(Resource.Id.ProfilePromotion_NextView);

        #endregion

        #region Events

        void SubscribeEvents()
        {
            // Removing the handlers first stops them from being attached twice if this runs again
            // without a stop in between.
            UnsubscribeEvents();

            CodeView.TextChanged += CodeViewTextChangedEvent;
            NextView.Click += NextViewClickEvent;
        }

        void UnsubscribeEvents()
        {
            CodeView.TextChanged -= CodeViewTextChangedEvent;
            NextView.Click -= NextViewClickEvent;
        }

        /// <summary>
        /// Runs on a thread-pool task started by the click handler, so the voucher call blocks only
        /// that thread; the dialog and loading work are posted back to the UI thread.
        /// </summary>
        void SubmitCode(string code)
        {
            var manager = DroidManager.GetInstance();

            var result = manager.LoyaltyManager.CreateForExternalVoucher(code, true);

            RunOnUIThread(() =>
            {
                HideLoading();
                HandleResult(result);
            });
        }

        /// <summary>
        /// Maps each known result to a Portuguese title and message. Any other value shows its
        /// integer, so a result with value 7 reads "código 7".
        /// </summary>
        void HandleResult(ActiveVoucherResult result)
        {
            string title;
            string message;

            switch (result)
            {
                case ActiveVoucherResult.Ok:
                    title = "Vale promocional";
                    message = "Vale adicionado com sucesso.";
                    break;

                case ActiveVoucherResult.InvalidVoucherNumber:
                    title = "Código inválido";
                    message = "O código promocional que inseriste não é válido.";
                    break;

                case ActiveVoucherResult.VoucherLimitExceded:
                    title = "Código expirado";
                    message = "O código promocional que inseriste já expirou. Fica atento às próximas promoções!";
                    break;

                case ActiveVoucherResult.PromotionCodeAllreadyUsed:
                    title = "Código utilizado";
                    message = "Já utilizaste este código promocional. Fica atento às próximas promoções!";
                    break;

                case ActiveVoucherResult.Error:
                    title = "Indisponível";
                    message = "Não foi possível adicionar o teu vale de momento.\n\nPor favor, tenta novamente mais tarde.";
                    break;

                default:
                    title = "Indisponível";
                    message = string.Format("Resultado desconhecido, código {0}.", (int)result);
                    break;
            }

            DialogUtils.ShowDialog(Activity, title, message);

            // Only Ok leaves this screen; every other result keeps the user here to edit the code
            // and try again.
            if (result == ActiveVoucherResult.Ok)
            {
                RequestNavigationTo(new CardFragment(CardHeaderComponent.Pages.Discounts), Resource.Id.HomeNavigationBaseActivity_Root_Fragment, true, Jalbevia.Droid.Code.Activity.TransitionAnimations.Slide, true);
            }
        }

        void CodeViewTextChangedEvent(object sender, Android.Text.TextChangedEventArgs e)
        {
            // Only null or empty text hides the button, so whitespace alone still counts as valid.
            bool valid = !string.IsNullOrEmpty(CodeView?.Text);

            NextView.Visibility = (valid) ? ViewStates.Visible : ViewStates.Gone;
        }

        void NextViewClickEvent(object sender, EventArgs e)
        {
            // The text is read here on the UI thread and passed by value, so the background task
            // never touches the view.
            string code = CodeView.Text;

            ShowLoading();

            Task.Run(() => SubmitCode(code));
        }

        #endregion

        #region Fragment

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_profilepromotion, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The as cast gives null when the host is not a RootActivity, and the header and
            // footer calls below depend on that host.
            var root = Activity as RootActivity;

            root.HeaderComponent.SetTitle("Promoções");
            root.HeaderComponent.ToggleBackVisibility(true);
            root.HeaderComponent.ToggleNotificationVisibility(false, false);
            root.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Profile);
        }

        public override void OnStart()
        {
            base.OnStart();
            // This pairs with OnStop, so the handlers respond only while the fragment is started.
            SubscribeEvents();
        }

        public override void OnStop()
        {
            UnsubscribeEvents();
            base.OnStop();
        }

        #endregion
    }
}
