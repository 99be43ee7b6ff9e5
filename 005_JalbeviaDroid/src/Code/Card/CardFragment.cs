using Android.OS;
using Android.Views;
using Android.Widget;

namespace Jalbevia.Droid.Code.Card
{
    /// <summary>
    /// The client's loyalty card: my card, discounts and history.
    /// </summary>
    public class CardFragment : Fragment
    {
        public CardFragment()
        {
        }

        public CardFragment(CardHeaderComponent.Pages page)
        {
            Page = page;
        }

        /// <summary>
        /// The page shown first.
        /// </summary>
        public CardHeaderComponent.Pages Page { get; private set; } = CardHeaderComponent.Pages.MyCard;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return new LinearLayout(Context);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle("Cartão");
            mainActivity.HeaderComponent.ToggleBackVisibility(false);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(true);
            mainActivity.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Card);
        }
    }
}
