/*
 * Turns the five buttons of a bottom-bar LinearLayout into NavigationRequested events and draws
 * which tab is current. The constructor checks the view and attaches one click handler per button.
 * Each handler raises the event with its tab's value and leaves the bar's look unchanged. The
 * owner then calls SetNavigationItem, which puts all five tabs back to idle and then restyles the
 * chosen one with its highlighted drawable, colour and bold font. Apart from RootView and the
 * event subscribers, no state is kept, because every view is looked up by id on demand.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content.Resources;

namespace Jalbevia.Droid.Code
{
    /// <summary>
    /// Wraps the bottom bar. It raises NavigationRequested for each tab; highlighting is applied
    /// separately with SetNavigationItem.
    /// </summary>
    public class FooterComponent
    {
        // ********************************************************************
        #region Delegates
        // ********************************************************************



        // ********************************************************************
        #endregion // Delegates

        // ********************************************************************
        #region Fields
        // ********************************************************************



        // ********************************************************************
        #endregion // Fields

        // ********************************************************************
        #region Properties
        // ********************************************************************

        public LinearLayout RootView { get; private set; }

        /// <summary>
        /// Every access runs FindViewById again; nothing is cached.
        /// </summary>
        private ImageView HomeIcon
        {
            get { return RootView.FindViewById<ImageView>(Resource.Id.homeIcon); }
        }

        private ImageView RestaurantsIcon
        {
            get { return RootView.FindViewById<ImageView>(Resource.Id.restaurantsIcon); }
        }

        private ImageView CardIcon
        {
            get { return RootView.FindViewById<ImageView>(Resource.Id.cardIcon); }
        }

        private ImageView StoresIcon
        {
            get { return RootView.FindViewById<ImageView>(Resource.Id.storesIcon); }
        }

        private ImageView ProfileIcon
        {
            get { return RootView.FindViewById<ImageView>(Resource.Id.profileIcon); }
        }

        /// <summary>
        /// Each text and button getter below searches RootView by id in the same way. An id missing
        /// from the layout yields null, and the first member call on it then throws.
        /// </summary>
        private TextView HomeText
        {
            get { return RootView.FindViewById<TextView>(Resource.Id.homeText); }
        }

        private TextView RestaurantsText
        {
            get { return RootView.FindViewById<TextView>(Resource.Id.restaurantsText); }
        }

        private TextView CardText
        {
            get { return RootView.FindViewById<TextView>(Resource.Id.cardText); }
        }

        private TextView StoresText
        {
            get { return RootView.FindViewById<TextView>(Resource.Id.storesText); }
        }

        private TextView ProfileText
        {
            get { return RootView.FindViewById<TextView>(Resource.Id.profileText); }
        }

        /// <summary>
        /// Only the Button views receive clicks. The icon and text views are only restyled.
        /// </summary>
        private Button HomeButton
        {
            get { return RootView.FindViewById<Button>(Resource.Id.homeButton); }
        }

        private Button RestaurantsButton
        {
            get { return RootView.FindViewById<Button>(Resource.Id.restaurantsButton); }
        }

        private Button CardButton
        {
            get { return RootView.FindViewById<Button>(Resource.Id.cardButton); }
        }

        private Button StoresButton
        {
            get { return RootView.FindViewById<Button>(Resource.Id.storesButton); }
        }

        private Button ProfileButton
        {
            get { return RootView.FindViewById<Button>(Resource.Id.profileButton); }
        }

        private Color IdleColor
        {
            // Idle footer colour, parsed again on every access.
            get { return Color.ParseColor("#FF97969B"); }
        }

        /// <summary>
        /// Used only by SetNavigationItem, for the selected tab's text. IdleColor is applied to
        /// every tab by the reset.
        /// </summary>
        private Color HighlightColor
        {
            get { return Color.ParseColor("#FF4A834E"); }
        }

        /// <summary>
        /// NotSpecified is 0 and is never raised by a click. SetNavigationItem with it clears every
        /// highlight.
        /// </summary>
        public enum NavigationItems
        {
            /// <summary>
            /// The explicit 0 makes default(NavigationItems) mean "no tab", so the remaining values
            /// run from Home = 1 to Order = 6.
            /// </summary>
            NotSpecified = 0,
            Home,
            Restaurants,
            Card,
            Stores,
            Profile,
            /// <summary>
            /// Order has no button handler and no case in SetNavigationItem. Passing it lands in
            /// the default branch, so every tab is left idle.
            /// </summary>
            Order
        }

        /// <summary>
        /// Hides the parent container of the bar, not RootView itself.
        /// </summary>
        public ViewStates Visibility
        {
            // Both accessors need RootView to have a parent View. If Parent is null or not a View,
            // the as-cast gives null and the access throws.
            get { return (RootView.Parent as View).Visibility; }
            set { (RootView.Parent as View).Visibility = value; }
        }

        // ********************************************************************
        #endregion // Properties

        // ********************************************************************
        #region Events
        // ********************************************************************

        public event EventHandler<NavigationItems> NavigationRequested;

        // ********************************************************************
        #endregion // Events

        // ********************************************************************
        #region Static Methods
        // ********************************************************************



        // ********************************************************************
        #endregion // Static Methods

        // ********************************************************************
        #region Constructors
        // ********************************************************************

        public FooterComponent(View view)
        {
            // A null view also gives null from the as-cast, so it is rejected by the same check as
            // a view of the wrong type.
            var layout = view as LinearLayout;
            if (layout == null)
            {
                // The footer view must be a LinearLayout.
                throw new System.ArgumentException("A LinearLayout object is required for the FooterComponent.");
            }

            // This must be assigned before the button getters below run, because they search
            // inside RootView.
            RootView = layout;

            // Clicks are wired once, here. A second FooterComponent on the same view would add a
            // second set of handlers.
            HomeButton.Click += HomeButtonClickEvent;
            // None of these handlers is detached anywhere in this class.
            RestaurantsButton.Click += RestaurantsButtonClickEvent;
            CardButton.Click += CardButtonClickEvent;
            StoresButton.Click += StoresButtonClickEvent;
            ProfileButton.Click += ProfileButtonClickEvent;
        }

        // ********************************************************************
        #endregion // Constructors

        // ********************************************************************
        #region Methods
        // ********************************************************************

        private void ResetNavigationItems()
        {
            // Puts every tab back to its idle icon, colour and regular font, and re-enables its
            // button.
            var font = Typeface.Create(ResourcesCompat.GetFont(RootView.Context, Resource.Font.Pangram_Regular), TypefaceStyle.Normal);

            // The plain drawable replaces any _hl variant left by an earlier SetNavigationItem.
            HomeIcon.SetImageResource(Resource.Drawable.footer_home);
            HomeText.SetTextColor(IdleColor);
            HomeText.Typeface = font;
            // Enabled is set back to true on every reset, so a button disabled elsewhere becomes
            // clickable again whenever SetNavigationItem runs.
            HomeButton.Enabled = true;

            RestaurantsIcon.SetImageResource(Resource.Drawable.footer_restaurants);
            RestaurantsText.SetTextColor(IdleColor);
            RestaurantsText.Typeface = font;
            RestaurantsButton.Enabled = true;

            CardIcon.SetImageResource(Resource.Drawable.footer_card);
            CardText.SetTextColor(IdleColor);
            CardText.Typeface = font;
            CardButton.Enabled = true;

            StoresIcon.SetImageResource(Resource.Drawable.footer_stores);
            StoresText.SetTextColor(IdleColor);
            StoresText.Typeface = font;
            StoresButton.Enabled = true;

            ProfileIcon.SetImageResource(Resource.Drawable.footer_profile);
            ProfileText.SetTextColor(IdleColor);
            ProfileText.Typeface = font;
            ProfileButton.Enabled = true;
        }

        /// <summary>
        /// Sets the bar to exactly one highlighted tab, or none. The Enabled state is not changed
        /// here.
        /// </summary>
        public void SetNavigationItem(NavigationItems navigationItem)
        {
            // The reset has to come first so the previously highlighted tab goes idle. For
            // example, after Home and then Card, the reset clears Home and only Card gets
            // footer_card_hl.
            ResetNavigationItems();

            // The bold typeface is created once per call and shared by whichever case below
            // applies it.
            var font = Typeface.Create(ResourcesCompat.GetFont(RootView.Context, Resource.Font.Pangram_Bold), TypefaceStyle.Normal);

            switch (navigationItem)
            {
                case NavigationItems.Home:
                    HomeIcon.SetImageResource(Resource.Drawable.footer_home_hl);
                    HomeText.SetTextColor(HighlightColor);
                    HomeText.Typeface = font;
                    break;

                case NavigationItems.Restaurants:
                    RestaurantsIcon.SetImageResource(Resource.Drawable.footer_restaurants_hl);
                    RestaurantsText.SetTextColor(HighlightColor);
                    RestaurantsText.Typeface = font;
                    break;

                case NavigationItems.Card:
                    CardIcon.SetImageResource(Resource.Drawable.footer_card_hl);
                    CardText.SetTextColor(HighlightColor);
                    CardText.Typeface = font;
                    break;

                case NavigationItems.Stores:
                    StoresIcon.SetImageResource(Resource.Drawable.footer_stores_hl);
                    StoresText.SetTextColor(HighlightColor);
                    StoresText.Typeface = font;
                    break;

                case NavigationItems.Profile:
                    ProfileIcon.SetImageResource(Resource.Drawable.footer_profile_hl);
                    ProfileText.SetTextColor(HighlightColor);
                    ProfileText.Typeface = font;
                    break;

                // NotSpecified and Order both end here. After the reset above, no tab is
                // highlighted.
                default:
                    break;
            }
        }

        // ********************************************************************
        #endregion // Methods

        // ********************************************************************
        #region Event Handles
        // ********************************************************************

        private void HomeButtonClickEvent(object sender, EventArgs e)
        {
            // NavigationRequested is invoked without a null check, so a click throws if nobody has
            // subscribed.
            NavigationRequested(this, NavigationItems.Home);
        }

        /// <summary>
        /// Each remaining handler passes its own tab value and does not touch the highlight. The
        /// subscriber has to call SetNavigationItem for the bar to show the new tab.
        /// </summary>
        private void RestaurantsButtonClickEvent(object sender, EventArgs e)
        {
            NavigationRequested(this, NavigationItems.Restaurants);
        }

        private void CardButtonClickEvent(object sender, EventArgs e)
        {
            NavigationRequested(this, NavigationItems.Card);
        }

        private void StoresButtonClickEvent(object sender, EventArgs e)
        {
            NavigationRequested(this, NavigationItems.Stores);
        }

        private void ProfileButtonClickEvent(object sender, EventArgs e)
        {
            NavigationRequested(this, NavigationItems.Profile);
        }

        // ********************************************************************
        #endregion // Event Handles

        // ********************************************************************
        #region Android Overrides
        // ********************************************************************



        // ********************************************************************
        #endregion // Android Overrides
    }
}
