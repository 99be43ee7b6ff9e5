/*
 * Hosts the app's single root activity. It sets up the shared header and footer, sets up Firebase
 * push notifications, checks Google Play Services, and shows the first fragment in
 * pagerItemContainer: the tutorial on first use, otherwise home. The footer's navigation items and
 * the header's right button are mapped to fragments, which are passed to RequestNavigationTo. It
 * also runs a horizontal strip of category tab buttons inside category_host, whose parent is a
 * HorizontalScrollView. SelectedTabButton tracks which tab is highlighted, and selecting a tab
 * restyles it and scrolls it toward the centre. Location permission is requested on every start
 * while it is missing.
 */
using System;
using Android.OS;
using Android.App;
using Android.Content.PM;
using Android.Views;
using Fragment = AndroidX.Fragment.App.Fragment;
using AndroidX.Core.Content.Resources;
using Android.Graphics;
using Android.Widget;
using Android.Gms.Common;
using RestaurantApp;
using WinRestBooking.Unified;
using System.Linq;
using Firebase.Iid;
using Android.Text;
using MAUIUtils.Platforms.Utils;
using Android.Gms.Extensions;
using Firebase.Messaging;
using Firebase;

namespace Jalbevia.Droid.Code
{
    [Activity(Theme = "@style/JalbeviaAppTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class RootActivity : Activity
    {
        // ********************************************************************
        #region Fields
        // ********************************************************************

        private const string IdleColor = "#FFA0A0A0";
        /// <summary>
        /// Text colours for tab buttons. IdleColor is used for unselected tabs and HighlightedColor
        /// for the selected one, and both are parsed with Color.ParseColor.
        /// </summary>
        private const string HighlightedColor = "#FF606060";

        // ********************************************************************
        #endregion // Fields

        // ********************************************************************
        #region Properties
        // ********************************************************************

        public HeaderComponent HeaderComponent { get; private set; }

        public FooterComponent FooterComponent { get; private set; }

        /// <summary>
        /// The tab currently highlighted in category_host, or null. ShowTabList resets it, and
        /// ToggleTabButton(Button) updates it.
        /// </summary>
        private Button SelectedTabButton { get; set; }

        // ********************************************************************
        #endregion // Properties

        // ********************************************************************
        #region Events
        // ********************************************************************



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



        // ********************************************************************
        #endregion // Constructors

        // ********************************************************************
        #region Methods
        // ********************************************************************

        private void InitializeHeader()
        {
            // A null title makes SetTitle build the greeting from the client name. The back button
            // is hidden because this is the root screen.
            HeaderComponent = HeaderComponent.Hook(this, null, Resource.Id.header, hideBack: true);
            // Because HeaderComponent keeps only the latest RightItemClicked subscriber, a
            // fragment that subscribes its own handler replaces this one until
            // ResetNotificationNavigation runs.
            HeaderComponent.RightItemClicked += HeaderComponentRightItemClickedEvent;
        }

        private void InitializeFooter()
        {
            var view = FindViewById(Resource.Id.footer);

            FooterComponent = new FooterComponent(view);
            FooterComponent.NavigationRequested += FooterComponentNavigationRequestedEvent;
        }

        public void ResetNotificationNavigation()
        {
            // Re-subscribing replaces any fragment's handler, so the right header button opens
            // NotificationsFragment again.
            HeaderComponent.RightItemClicked += HeaderComponentRightItemClickedEvent;
        }

        /// <summary>
        /// async void, so nothing awaits it. Exceptions from the token fetch or registration are
        /// caught and dropped without logging.
        /// </summary>
        private async void UpdateFirebaseTokenAsync()
        {
            try
            {
                var result = await FirebaseInstanceId.Instance.GetInstanceId().AsAsync<IInstanceIdResult>();
                if (result != null)
                {
                    // The token is handed to FirebaseNotifications.RegisterDevice, and only when
                    // the fetch returned a result.
                    FirebaseNotifications.RegisterDevice(result.Token);
                }
            }
            catch (Exception)
            { }
        }

        private void InitializeNotifications()
        {
            try
            {
                // FirebaseApp must be initialised before FirebaseMessaging.Instance is used
                // further down in this method.
                FirebaseApp.InitializeApp(this);

                var manager = DroidManager.GetInstance();

                // The token is fetched only when the manager has no stored FCM token, so later
                // launches skip the network call.
                if (string.IsNullOrWhiteSpace(manager.GetFCMToken())) // Prevent from updating in every instance.
                {
                    // Update in all instances(this only occurs 1 time, on 1st app's launch).
                    UpdateFirebaseTokenAsync();
                }
                
                // Create Notification's Channel(Required for API >= 26).
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    // The channel id and its visible name are the same string. The channel is only
                    // created on API level 26 (Oreo) and above.
                    var channel = new NotificationChannel("pt.jalbevia.android", "pt.jalbevia.android", NotificationImportance.Default);
                    channel.Description = "teste";
                    (GetSystemService(Android.Content.Context.NotificationService) as NotificationManager).CreateNotificationChannel(channel);
                }

                // Both topic strings are subscribed. Failures anywhere above are logged and do not
                // stop activity creation.
                FirebaseMessaging.Instance.SubscribeToTopic("global");
                FirebaseMessaging.Instance.SubscribeToTopic("/topics/global");
                
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "RootActivity->InitializeNotifications");
            }
        }

        /// <summary>
        /// Rebuilds the tab strip: one styled Button per tab, Tag set to the tab key and text to
        /// the value. The clicked tab is highlighted and callback is invoked. A trailing spacer
        /// view is added after the buttons.
        /// </summary>
        public void ShowTabList(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, string>> tabs, EventHandler callback, bool shouldTriggerOnFirst = true, int indexToSelect = 0)
        {
            // Cleared before the old buttons are removed, so no stale button can stay highlighted
            // or block a click as "already selected".
            SelectedTabButton = null;

            var parentView = FindViewById<LinearLayout>(Resource.Id.category_host);
            parentView.RemoveAllViews();

            // The host is made visible before the empty check, so a null or empty tab list leaves
            // a visible but empty strip.
            parentView.Visibility = ViewStates.Visible;

            // Return to start state.
            if (indexToSelect <= 0)
            {
                (parentView.Parent as HorizontalScrollView).ScrollTo(0, 0);
            }

            if (tabs == null || !tabs.Any())
            {
                return;
            }

            // Sizes are converted from density-independent units to pixels: 5 for margins and 30
            // for button height.
            int spacing = (int)ScreenUtils.GetPixels(5);
            var dataFont = Typeface.Create(ResourcesCompat.GetFont(this, Resource.Font.Pangram_Medium), TypefaceStyle.Normal);
            var dataColor = Color.ParseColor(IdleColor);
            var dataHeight = (int)ScreenUtils.GetPixels(30);

            foreach (var tab in tabs)
            {
                var button = new Button(this)
                {
                    LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, dataHeight)
                    {
                        LeftMargin = spacing,
                        RightMargin = spacing,
                    },
                    Elevation = 0f,
                };

                button.SetBackgroundResource(Resource.Drawable.neutral_tag);
                button.SetTypeface(dataFont, TypefaceStyle.Normal);
                button.Text = tab.Value;
                button.SetTextColor(dataColor);
                button.SetTextSize(Android.Util.ComplexUnitType.Sp, 13);
                button.Tag = tab.Key;
                button.Click += (sender, args) =>
                {
                    var clickedButton = sender as Button;
                    // Tapping the already selected tab does nothing and does not fire callback
                    // again.
                    if (clickedButton == SelectedTabButton)
                    {
                        return;
                    }

                    // ToggleTabButton already sets SelectedTabButton. The assignment on the next
                    // line repeats it.
                    ToggleTabButton(clickedButton);
                    SelectedTabButton = clickedButton;

                    callback?.Invoke(sender, args);
                };

                // ChildCount is read before AddView, so it equals this button's index. With
                // shouldTriggerOnFirst, the first button is clicked, which highlights it and fires
                // callback. Otherwise, the button at indexToSelect is only highlighted and
                // callback is not fired.
                if (shouldTriggerOnFirst && parentView.ChildCount == 0)
                {
                    // The button is not yet attached or measured, so CenterButton returns early
                    // and the strip does not scroll here.
                    button.CallOnClick();
                }
                else if (parentView.ChildCount == indexToSelect)
                {
                    ToggleTabButton(button);
                }

                parentView.AddView(button);
            }

            // Add an empty view at the end for extra scrollage.
            var emptyView = new View(this)
            {
                LayoutParameters = new LinearLayout.LayoutParams(spacing * 2, 1)
            };

            // The spacer is 10 px wide (spacing * 2) and 1 px tall, leaving room to scroll past
            // the last tab. It is not a Button, so the tab selection methods skip it.
            parentView.AddView(emptyView);
        }

        public void HideTabList()
        {
            FindViewById<LinearLayout>(Resource.Id.category_host).Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Request programatic selection by the tabbutton's tag field.
        /// 1st button has the tag 0.
        /// </summary>
        /// <param name="tag">tag of the target button.</param>
        public void SelectTabByTag(int tag)
        {
            var layout = FindViewById<LinearLayout>(Resource.Id.category_host);

            Button button = null;
            for (int i = 0; i < layout.ChildCount; i++)
            {
                var tempButton = layout.GetChildAt(i) as Button;
                if (tempButton != null && (int)tempButton.Tag == tag)
                {
                    button = tempButton;
                    break;
                }
            }

            if (button == null)
                return;

            ToggleTabButton(button);
        }

        /// <summary>
        /// Request programatic selection by the tabbutton's index.
        /// 1st button has the index 0.
        /// </summary>
        /// <param name="index">index of the target button.</param>
        public void SelectTabByIndex(int index)
        {
            var layout = FindViewById<LinearLayout>(Resource.Id.category_host);

            // An index at or past ChildCount is ignored.
            if (index >= layout.ChildCount)
                return;

            var button = layout.GetChildAt(index) as Button;
            if (button == null)
                return;

            ToggleTabButton(button);
        }

        /// <summary>
        /// Un-highlights the previous selection, highlights the new one, and records it. The first
        /// time, SelectedTabButton is null and the overload ignores it.
        /// </summary>
        private void ToggleTabButton(Button button)
        {
            ToggleTabButton(SelectedTabButton, false);
            ToggleTabButton(button, true);
            SelectedTabButton = button;
        }

        /// <summary>
        /// Active tabs get the highlighted background, the Pangram_Bold font, and HighlightedColor.
        /// Inactive tabs get the neutral background, Pangram_Medium, and IdleColor. Only activation
        /// scrolls.
        /// </summary>
        private void ToggleTabButton(Button button, bool setActive)
        {
            if (button == null)
            {
                return;
            }

            var background = Resource.Drawable.neutral_tag;
            var font = Resource.Font.Pangram_Medium;
            var color = IdleColor;
            if (setActive)
            {
                background = Resource.Drawable.neutral_tag_hl;
                font = Resource.Font.Pangram_Bold;
                color = HighlightedColor;
            }

            button.SetBackgroundResource(background);
            button.Typeface = Typeface.Create(ResourcesCompat.GetFont(this, font), TypefaceStyle.Normal);
            button.SetTextColor(Color.ParseColor(color));

            if (setActive)
            {
                CenterButton(button);
            }
        }

        private void CenterButton(Button button)
        {
            // A button that has not been laid out yet has MeasuredWidth 0, so it is not scrolled
            // to.
            if (button.MeasuredWidth == 0)
            {
                return;
            }

            var horizontalScrollView = FindViewById<LinearLayout>(Resource.Id.category_host).Parent as HorizontalScrollView;
            // Scrolls so the button's centre lines up with the scroll view's centre. For example,
            // Left 400, view width 300 and button width 100 give 400 - 150 + 50 = 300.
            var destiniy = button.Left - horizontalScrollView.MeasuredWidth / 2 + button.MeasuredWidth / 2;
            horizontalScrollView.ScrollTo(destiniy, 0);
        }

        // ********************************************************************
        #endregion // Methods

        // ********************************************************************
        #region Event handles
        // ********************************************************************

        private void HeaderComponentRightItemClickedEvent(object sender, EventArgs e)
        {
            // Opens the notifications list with onlyIfNew set to false, whereas footer navigation
            // passes true.
            RequestNavigationTo(new Notifications.NotificationsFragment(), resource: Resource.Id.pagerItemContainer, onlyIfNew: false);
        }

        private void FooterComponentNavigationRequestedEvent(object sender, FooterComponent.NavigationItems e)
        {
            Fragment fragment = null;

            // Each footer item gets a new fragment instance. An item with no case leaves fragment
            // null and no navigation happens.
            switch (e)
            {
                case FooterComponent.NavigationItems.Home:
                    fragment = new Home.HomeFragment();
                    break;
                case FooterComponent.NavigationItems.Restaurants:
                    fragment = new Restaurants.RestaurantsFragment();
                    break;
                case FooterComponent.NavigationItems.Card:
                    fragment = new Card.CardFragment();
                    break;
                case FooterComponent.NavigationItems.Stores:
                    fragment = new Stores.StoresFragment();
                    break;
                case FooterComponent.NavigationItems.Profile:
                    fragment = new Profile.ProfileFragment();
                    break;
            }

            if (fragment == null)
            {
                return;
            }

            RequestNavigationTo(fragment, resource: Resource.Id.pagerItemContainer, onlyIfNew: true);
        }

        // ********************************************************************
        #endregion // Event handles

        // ********************************************************************
        #region Android Overrides
        // ********************************************************************

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The application context is stored only if none is set yet, and it must exist before
            // DroidManager.GetInstance is used below.
            if (DroidManager.Context == null)
            {
                DroidManager.Context = ApplicationContext;
            }

            // The layout has to be set before the header and footer are initialised, because both
            // look up their views with FindViewById.
            SetContentView(Resource.Layout.RootActivityLayout);

            // Initiate the header.
            InitializeHeader();

            // Initiate the footer.
            InitializeFooter();

            // Check that Play Services are installed.
            IsPlayServicesAvailable();

            // The result of the Play Services check above is not used here. If the device is
            // unsupported, that check has already called Finish.
            InitializeNotifications();

            // Get an instance of the Manager.
            var manager = DroidManager.GetInstance();

            // Determinate if it is the first time the app was run.
            var isFirstTimeUsingApp = manager.FirstUse();

            // Set the first fragment.
            Fragment fragment = null;

            // First use shows the profile tutorial, constructed with true. Every other launch goes
            // straight to home.
            if (isFirstTimeUsingApp)
            {
                fragment = new Profile.ProfileTutorialFragment(true);
            }
            else // Shows the home screen.
            {
                fragment = new Home.HomeFragment();
            }

            RequestNavigationTo(fragment, resource: Resource.Id.pagerItemContainer, onlyIfNew: false);
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Runs on every start, so the permission is asked for again each time the activity
            // returns to the foreground while it is still missing.
            if (!LocationUtils.HasLocationPermission(this))
            {
                LocationUtils.RequestLocationPermission(this);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        /// <summary>
        /// Hands the answer to the location permission request on to LocationUtils.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            LocationUtils.HandlePermissionRequestResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            // A resolvable error is only logged and false is returned, so the activity keeps
            // running. Any other failure is logged and the activity is finished.
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, GoogleApiAvailability.Instance.GetErrorString(resultCode), "RootActivity->IsPlayServicesAvailable");
                else
                {
                    Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, "This device is not supported", "RootActivity->IsPlayServicesAvailable");
                    Finish();
                }
                return false;
            }
            else
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, "Google Play Services is available.", "RootActivity->IsPlayServicesAvailable");
            return true;
        }

        // ********************************************************************
        #endregion // Android Overrides
    }
}
