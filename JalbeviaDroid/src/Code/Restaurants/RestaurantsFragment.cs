/*
 * Lists the brands as buttons and, for a logged-in client, the client's challenges, reloading both
 * off the UI thread on every OnStart. LoadData fetches the two lists and passes them to ApplyData
 * on the UI thread, which rebuilds both containers. A brand button opens RestaurantConceptFragment
 * with the concepts content group. A challenge button opens ChallengeFragment for that challenge.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using RestaurantApp;
using System.Collections.Generic;

namespace Jalbevia.Droid.Code.Restaurants
{
    /// <summary>
    /// List of the brands and the client's challenges: a brand opens its concept pages, a challenge
    /// its trophies and earnings.
    /// </summary>
    public class RestaurantsFragment : Fragment
    {
        #region Properties

        private LinearLayout BrandsView => View?.FindViewById<LinearLayout>(Resource.Id.restaurantsBrandsContainer);
        private TextView ChallengesTitleView => View?.FindViewById<TextView>(Resource.Id.restaurantsChallengesTitle);
        private LinearLayout ChallengesView => View?.FindViewById<LinearLayout>(Resource.Id.restaurantsChallengesContainer);

        #endregion

        #region Networking

        private void LoadData()
        {
            var manager = DroidManager.GetInstance();
            // A missing manager or LoyaltyManager gives null brands, which show as no buttons.
            List<BrandL> brands = manager?.LoyaltyManager?.GetSBrands();
            // Challenges belong to a client, so without one there are none to ask for.
            List<LoyaltyChallenge> challenges = manager != null && manager.UserLogged ? manager.LoyaltyManager?.GetClientChallenges() : null;

            RunOnUIThread(() =>
            {
                HideLoading();
                ApplyData(brands, challenges);
            });
        }

        #endregion

        #region ViewBinding

        /// <summary>
        /// OnStart loads again on every start, so the rows are cleared before they are built.
        /// </summary>
        private void ApplyData(List<BrandL> brands, List<LoyaltyChallenge> challenges)
        {
            BrandsView.RemoveAllViews();
            foreach (var brand in brands ?? new List<BrandL>())
            {
                // Each click handler keeps its own brand, because a foreach variable is new on
                // every pass; the challenge buttons below rely on the same rule.
                Button brandButton = new Button(Context) { Text = brand.Nome };
                brandButton.Click += (sender, e) => RequestNavigationTo(new RestaurantConceptFragment(brand, Configurations.ConceptsCmsID), Resource.Id.pagerItemContainer);
                BrandsView.AddView(brandButton);
            }

            ChallengesView.RemoveAllViews();
            foreach (var challenge in challenges ?? new List<LoyaltyChallenge>())
            {
                Button challengeButton = new Button(Context) { Text = challenge.Title };
                challengeButton.Click += (sender, e) => RequestNavigationTo(new ChallengeFragment(challenge), Resource.Id.pagerItemContainer);
                ChallengesView.AddView(challengeButton);
            }
            // The title shows only when at least one challenge button was added. A logged-out
            // client, a failed fetch or an empty list all hide the section heading.
            ChallengesTitleView.Visibility = ChallengesView.ChildCount > 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        #endregion

        #region Override

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_restaurants, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle("Marcas");
            mainActivity.HeaderComponent.ToggleBackVisibility(false);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(true);
            mainActivity.FooterComponent.SetNavigationItem(FooterComponent.NavigationItems.Restaurants);
        }

        public override void OnStart()
        {
            base.OnStart();

            // The loading indicator shows until LoadData's UI callback hides it, so each start
            // shows it until both lists arrive.
            ShowLoading();
            RunInBackground(LoadData);
        }

        #endregion
    }
}
