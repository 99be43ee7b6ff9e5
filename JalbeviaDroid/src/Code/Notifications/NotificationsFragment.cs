/*
 * Lists the client's inbox messages. They load off the UI thread on every OnStart and again
 * whenever the header's right item is clicked while the screen is started. LoadData reads the
 * inbox, and its UI callback rebuilds the message rows, shows the empty text when there are none
 * and refreshes the header badge. OnStop hands the header back to the host through
 * ResetNotificationNavigation.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;

namespace Jalbevia.Droid.Code.Notifications
{
    /// <summary>
    /// The client's inbox messages. While it shows, the header's inbox button reloads the inbox
    /// instead of opening another one; leaving gives the button its inbox action back.
    /// </summary>
    public class NotificationsFragment : Fragment
    {
        #region Properties

        private TextView EmptyView => View?.FindViewById<TextView>(Resource.Id.notificationsEmpty);
        private LinearLayout MessagesView => View?.FindViewById<LinearLayout>(Resource.Id.notificationsContainer);

        #endregion

        #region Listeners

        private void SubscribeEvents()
        {
            // The header keeps one right-item handler, so adding this one replaces the inbox action.
            (Activity as RootActivity).HeaderComponent.RightItemClicked += HeaderRightItemClickedEvent;
        }

        /// <summary>
        /// The null-conditional call covers the case where Activity is already null.
        /// </summary>
        private void UnsubscribeEvents()
        {
            (Activity as RootActivity)?.ResetNotificationNavigation();
        }

        /// <summary>
        /// Follows the same load path as OnStart: the loading indicator shows, then LoadData
        /// replaces the whole list.
        /// </summary>
        private void HeaderRightItemClickedEvent(object sender, EventArgs e)
        {
            ShowLoading();
            RunInBackground(LoadData);
        }

        #endregion

        #region Networking

        private void LoadData()
        {
            // Null without a logged-in client or when the inbox cannot be read.
            List<InboxMessage> messages = DroidManager.GetInstance()?.GetInboxMessages(true);

            RunOnUIThread(() =>
            {
                HideLoading();
                ApplyData(messages);
                // The badge reads the inbox just loaded.
                (Activity as RootActivity).HeaderComponent.ToggleNotificationVisibility(true);
            });
        }

        #endregion

        #region ViewBinding

        private void ApplyData(List<InboxMessage> messages)
        {
            // Removes the rows of an earlier load, because each load builds the whole list again.
            MessagesView.RemoveAllViews();

            foreach (var message in messages ?? new List<InboxMessage>())
            {
                View item = LayoutInflater.Inflate(Resource.Layout.item_notification, null, false);
                item.FindViewById<TextView>(Resource.Id.txtNotificationTitle).Text = message.Title;
                // In a .NET custom format, "/" stands for the current culture's date separator, so
                // the slashes may print as another character.
                item.FindViewById<TextView>(Resource.Id.txtNotificationDate).Text = message.Date.ToString("dd/MM/yyyy HH:mm");
                item.FindViewById<TextView>(Resource.Id.txtNotificationMessage).Text = message.Message;
                MessagesView.AddView(item);
            }

            // Checks the container's children, so a null inbox and an empty inbox both end up
            // showing EmptyView.
            EmptyView.Visibility = MessagesView.ChildCount == 0 ? ViewStates.Visible : ViewStates.Gone;
        }

        #endregion

        #region Override

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_notifications, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var mainActivity = Activity as RootActivity;
            mainActivity.HeaderComponent.SetTitle("Notificações");
            // The back button is shown, and the footer's selection is left unchanged.
            mainActivity.HeaderComponent.ToggleBackVisibility(true);
            mainActivity.HeaderComponent.ToggleNotificationVisibility(true);
        }

        public override void OnStart()
        {
            base.OnStart();
            SubscribeEvents();

            ShowLoading();
            RunInBackground(LoadData);
        }

        public override void OnStop()
        {
            UnsubscribeEvents();
            base.OnStop();
        }

        #endregion
    }
}
