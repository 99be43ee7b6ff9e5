/*
 * Manages the shared page header: a back button, a title, a notifications button with an unread
 * badge, and an exit button, all found inside a LinearLayout in the activity's layout. Hook finds
 * that layout, wires the three buttons' Click events to private handlers, then sets the title and
 * which buttons are shown. Each public click event keeps at most one subscriber, so a page that
 * subscribes replaces whatever handler was there before. The notifications and exit buttons are
 * mutually exclusive: showing either one hides the other. The badge count comes from the inbox
 * messages held by DroidManager.
 */
using System;
using Android.Views;
using Android.Widget;
using Android.Content;
using RestaurantApp;
using System.Linq;
using AndroidX.Core.Content.Resources;
using Android.Graphics;
using Android.Text;
using WinRestBooking.Unified;

namespace Jalbevia.Droid.Code
{
    public class HeaderComponent
    {
        // ********************************************************************
        #region Delegates
        // ********************************************************************



        // ********************************************************************
        #endregion // Delegates

        private event EventHandler _leftItemClicked;
        /// <summary>
        /// Adding a handler first clears the backing event, so only the most recent subscriber is
        /// kept. A subscriber here also replaces the default back navigation in LeftViewClickEvent.
        /// </summary>
        public event EventHandler LeftItemClicked
        {
            add
            {
                this._leftItemClicked = null;
                this._leftItemClicked += value;
            }
            remove
            {
                this._leftItemClicked -= value;
            }
        }

        private event EventHandler _rightItemClicked;
        /// <summary>
        /// Same single-subscriber rule as LeftItemClicked. With no subscriber, clicking the right
        /// button does nothing.
        /// </summary>
        public event EventHandler RightItemClicked
        {
            add
            {
                this._rightItemClicked = null;
                this._rightItemClicked += value;
            }
            remove
            {
                this._rightItemClicked -= value;
            }
        }

        private event EventHandler _exitItemClicked;
        /// <summary>
        /// Same single-subscriber rule. With no subscriber, clicking the exit button does nothing.
        /// </summary>
        public event EventHandler ExitItemClicked
        {
            add
            {
                this._exitItemClicked = null;
                this._exitItemClicked += value;
            }
            remove
            {
                this._exitItemClicked -= value;
            }
        }


        // ********************************************************************
        #region Properties
        // ********************************************************************

        LinearLayout RootView { get; set; }

        /// <summary>
        /// The child view getters do not cache. Each access runs FindViewById inside RootView
        /// again.
        /// </summary>
        ImageButton LeftView
        {
            get { return RootView.FindViewById<ImageButton>(Resource.Id.header_left); }
        }

        private TextView TitleView
        {
            get { return RootView.FindViewById<TextView>(Resource.Id.header_title); }
        }

        private TextView RightBadgeView
        {
            get { return RootView.FindViewById<TextView>(Resource.Id.header_right_badge); }
        }

        private ImageButton RightView
        {
            get { return RootView.FindViewById<ImageButton>(Resource.Id.header_right); }
        }

        private Button ExitView
        {
            get { return RootView.FindViewById<Button>(Resource.Id.header_exit); }
        }

        private Activity AssociatedActivity { get; set; }

        /// <summary>
        /// Reads and writes the visibility of RootView's parent, not of RootView itself, so the
        /// whole header container is shown or hidden.
        /// </summary>
        public ViewStates Visibility
        {
            get { return (RootView.Parent as View).Visibility; }
            set { (RootView.Parent as View).Visibility = value; }
        }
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

        public static HeaderComponent Hook(Activity activity, string title, int resourceId = Resource.Id.header, bool hideBack = false, bool hideNotifications = false)
        {
            //fist will find the div with id header on the activityt layout than will find the div with id
            LinearLayout rootView = null;

            try
            {
                // The outer lookup always uses Resource.Id.header, and resourceId is then searched
                // inside it. With the default resourceId both ids are the same, and Android's
                // View.FindViewById also matches the view itself. If the lookup throws, the error
                // is logged and rootView stays null.
                rootView = activity.FindViewById(Resource.Id.header).FindViewById<LinearLayout>(resourceId);

            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "HeaderComponent->Hook");
            }
            var header = new HeaderComponent { AssociatedActivity = activity, RootView = rootView };

            // LeftView is the back button.
            header.LeftView.Click += header.LeftViewClickEvent;

            // Right view is the notifications or cart buttons.
            header.RightView.Click += header.RightViewClickEvent;

            // Exit view is the checkout button.
            header.ExitView.Click += header.ExitViewClickEvent;

            // Order matters here. The title is set first, and ToggleNotificationVisibility then
            // fixes the right and exit buttons and refreshes the badge again when notifications
            // are shown.
            header.SetTitle(title);
            header.ToggleBackVisibility(!hideBack);
            // By default notifications are shown, which also hides the exit button.
            header.ToggleNotificationVisibility(!hideNotifications, false);

            return header;
        }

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

        public void SetTitle(string title = null)
        {
            // Any title update makes the header container visible again, even if Visibility was
            // set to Gone earlier.
            Visibility = ViewStates.Visible;

            // An explicit title is shown as plain text and returns early, so the notifications
            // badge is not refreshed on this path.
            if (title != null)
            {
                TitleView.Text = title;
                return;
            }

            // Check if client is available on the loyaltyManager. If not, cannot build the title with ClientName, is a non-profile page.
            string clientName = DroidManager.GetInstance().LoyaltyManager.GetClientName();

            // With no client name, for example on a page without a profile, the title is cleared
            // rather than left with the previous text.
            if (string.IsNullOrEmpty(clientName))
            {
                TitleView.Text = "";
                return;
            }

            // Update title with new ClientName.
            title = "Olá, " + clientName;

            // Find client name on title
            int startIndex = title.IndexOf(clientName);
            // Worked example: for the client name "Ana" the title is "Olá, Ana". startIndex is 5
            // and endIndex is 8, so only "Ana" gets the bold span.
            int endIndex = startIndex + clientName.Length;

            var styledString = new SpannableString(title);
            // The span applies the Pangram_Bold font resource to the name, while the rest of the
            // title keeps the TextView's own typeface.
            styledString.SetSpan(new TypefaceSpan(Android.Graphics.Typeface.Create(ResourcesCompat.GetFont(RootView.Context, Resource.Font.Pangram_Bold), TypefaceStyle.Normal)), startIndex, endIndex, SpanTypes.InclusiveInclusive);

            TitleView.SetText(styledString, TextView.BufferType.Spannable);


            ///////////////////// show the number of non readed notifications
            SetNotifications();

        }

        /// <summary>
        /// Method to set the notifications badge on the header. </summary>
        private void SetNotifications()
        {
            // Enabled works as the "right button is in notifications mode and shown" flag, because
            // ToggleButtonVisibility sets Enabled together with visibility.
            if (!RightView.Enabled) // if the button is disabled, wont set bagde.
            {
                return;
            }

            var notifications = DroidManager.GetInstance().GetInboxMessages(false);

            // A null inbox is treated the same as an empty one: the badge is hidden and the plain
            // icon is used.
            if (notifications == null || !notifications.Any())
            {
                RightBadgeView.Visibility = ViewStates.Gone;
                RightView.SetImageResource(Resource.Drawable.header_notifications);
            }
            else
            {
                RightBadgeView.Visibility = ViewStates.Visible;

                // The displayed count is capped, so 150 messages show as "99". Format "F0" on an
                // int gives a whole number with no decimals.
                RightBadgeView.Text = Math.Min(99, notifications.Count()).ToString("F0");
                RightView.SetImageResource(Resource.Drawable.header_notifications_new);
            }
        }

        public void ToggleBackVisibility(bool setVisible)
        {
            ToggleButtonVisibility(LeftView, setVisible);
        }

        /// <summary>
        /// setAsTrash turns the right button into a clear-notifications icon with no badge.
        /// Otherwise the badge is recomputed from the inbox.
        /// </summary>
        public void ToggleNotificationVisibility(bool setVisible, bool setAsTrash = false)
        {
            if (setVisible)
            {
                // Showing notifications hides the exit button. Calling with false does not touch
                // the exit button, so the two toggle methods never call each other in a loop.
                ToggleExitVisibility(false);
            }

            ToggleButtonVisibility(RightView, setVisible);

            if (!setVisible)
            {
                RightBadgeView.Visibility = ViewStates.Gone;
            }
            else if (setAsTrash)
            {
                RightBadgeView.Visibility = ViewStates.Gone;
                RightView.SetImageResource(Resource.Drawable.header_clear_notifications);
            }
            else
            {
                SetNotifications();
            }
        }

       
        /// <summary>
        /// Showing exit calls ToggleNotificationVisibility(false, false), which hides the right
        /// button and badge without calling back into this method.
        /// </summary>
        public void ToggleExitVisibility(bool setVisible)
        {
            if (setVisible)
            {
                ToggleNotificationVisibility(false, false);
            }

            ToggleButtonVisibility(ExitView, setVisible);
        }

        private void ToggleButtonVisibility(View button, bool setVisible)
        {
            // Hidden buttons use Invisible rather than Gone, so they keep their space and the
            // title does not shift. Disabling them also stops them from being clicked.
            ViewStates viewState = setVisible ? ViewStates.Visible : ViewStates.Invisible;

            button.Enabled = setVisible;
            button.Visibility = viewState;
        }
        // ********************************************************************
        #endregion // Methods

        // ********************************************************************
        #region Event Handlers
        // ********************************************************************

        private void LeftViewClickEvent(object sender, EventArgs e)
        {
            // A LeftItemClicked subscriber fully replaces the default back behaviour. The
            // activity's RequestReturnNavigation only runs when there is none.
            if (_leftItemClicked != null)
            {
                _leftItemClicked(sender, e);
                return;
            }

            AssociatedActivity?.RequestReturnNavigation();
        }

        private void RightViewClickEvent(object sender, EventArgs e)
        {
            _rightItemClicked?.Invoke(sender, e);
        }

        private void ExitViewClickEvent(object sender, EventArgs e)
        {
            _exitItemClicked?.Invoke(sender, e);
        }

        // ********************************************************************
        #endregion // Event handlers

        // ********************************************************************
        #region Android Overrides
        // ********************************************************************



        // ********************************************************************
        #endregion // Android Overrides
    }
}
