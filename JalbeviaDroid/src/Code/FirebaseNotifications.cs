/*
 * Receives push messages and token updates from Firebase Cloud Messaging and turns them into
 * system notifications. The nested service passes each new token to RegisterDevice, which
 * registers the device with the shared manager, and wraps each incoming message in a
 * NotificationObject. NotificationObject caches fields read from the message. Its Notify drops
 * messages addressed to a different client than the logged-in one, then posts a notification whose
 * tap opens RootActivity with the message attached. Notify can run with only the service as
 * context, so it fills DroidManager.Context when nothing else has.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Widget;
using Firebase.Analytics;
using Firebase.Iid;
using Firebase.Messaging;
using RestaurantApp;
using System.Diagnostics;

namespace Jalbevia.Droid.Code
{
    public class FirebaseNotifications
    {
        /// <summary>
        /// The exported service with the MESSAGING_EVENT filter is how the messaging library
        /// delivers tokens and messages to the app.
        /// </summary>
        [Service(Exported = true)]
        [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
        public class FirebaseMessagingService : Firebase.Messaging.FirebaseMessagingService
        {
            public override void OnNewToken(string token)
            {
                FirebaseNotifications.RegisterDevice(token);
                base.OnNewToken(token);
            }

            public override void OnMessageReceived(RemoteMessage message)
            {
                try
                {
                    var notificationObject = new NotificationObject(message);
                    // While no activity is started, the service is the context of the notification.
                    notificationObject.Notify((Context)Activity.CurrentActivity ?? this); // This message could come from a disconnected session, not necessarily from this login. Still too early for validation at this point.
                }
                catch (Exception e)
                {
                    // Failures while building the object or starting Notify are logged so one bad
                    // message does not stop the service.
                    Logging.Log.WriteLine(TraceLevel.Error, $"OnMessageReceived Exception: {e.Message}", "FirebaseMessagingService->OnMessageReceived");
                }
            }
        }

        /// <summary>
        /// Uses the manager's stored UUID. When that is blank, it generates a random GUID on
        /// Android 8.0 and later, where Build.Serial is no longer readable by apps, and uses the
        /// hardware serial on older versions.
        /// </summary>
        public static void RegisterDevice(string fcmToken)
        {
            Manager manager = DroidManager.GetInstance();
            var uuid = manager.GetUUID();
            if (string.IsNullOrWhiteSpace(uuid))
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    uuid = Guid.NewGuid().ToString();
                }
                else
                {
                    uuid = Android.OS.Build.Serial;
                }
            }
            manager.RegisterDevice(Manager.PlatformEnum.Android, uuid, fcmToken, Build.Device, Build.Model, true);
        }

    }

    public class NotificationObject
    {
        public const string NOTIFICATION_CHANNEL_ID = "pt.jalbevia.android";
        public const string NOTIFICATION_CHANNEL_NAME = "pt.jalbevia.android";
        private const string BundleKeyClientId = "clientId";
        /// <summary>
        /// Intent extra key under which the RemoteMessage reaches RootActivity.
        /// </summary>
        public const string UniversalKey = "NotificationBundle";
        private string _collapseKey;
        private string _messageId;
        private int _notificationId;
        private long _clientId;

        public static NotificationObject PendingNotification
        {
            get;
            set;
        }

        public RemoteMessage Bundle { get; private set; }

        public int NotificationInternalId
        {
            get
            {
                return _notificationId;
            }
        }

        /// <summary>
        /// Copied from the message on first read. A blank result is read again on the next access.
        /// </summary>
        public string CollapseKey
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_collapseKey) && Bundle != null)
                {
                    _collapseKey = Bundle.CollapseKey;
                }

                return _collapseKey;
            }
        }

        public string MessageId
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_messageId) && Bundle != null)
                {
                    _messageId = Bundle.MessageId;
                }

                return _messageId;
            }
        }

        public long ClientId
        {
            get
            {
                // Parsed from the "clientId" data entry, so "42" gives 42. Zero means absent and
                // triggers a re-read. A non-numeric value makes Convert.ToInt64 throw
                // FormatException.
                if (_clientId == 0 && Bundle != null && Bundle.Data.TryGetValue(BundleKeyClientId, out string clientId))
                {
                    _clientId = Convert.ToInt64(clientId);
                }

                return _clientId;
            }
        }

        public string NotificationTitle { get; private set; }

        public string NotificationBody { get; private set; }

        public string UnravelBundle()
        {
            return UnravelBundle(Bundle, "\t");
        }

        public static string UnravelBundle(RemoteMessage bundle, string indent)
        {
            if (bundle == null)
            {
                return "";
            }

            var list = new List<string>();
            var closingIndent = (indent.Length > 1) ? indent.Remove(0, 1) : "";

            list.Sort();
            list.Insert(0, closingIndent + "{");
            list.Add(closingIndent + "}");
            return string.Join("\n", list);
        }

        public static void ShowNotificationDialog()
        {
        }

        /// <summary>
        /// Forwards with the activity as the context.
        /// </summary>
        public static void Notify(Activity activity, NotificationObject notificationObject, bool verifyUserId = true)
        {
            notificationObject.Notify(activity, verifyUserId);
        }

        public async void Notify(Context context, bool verifyUserId = true)
        {
            // The await hands control back to the caller first, so OnMessageReceived returns
            // before the notification is built.
            await System.Threading.Tasks.Task.Delay(10);

            try
            {
                // Only messages carrying a client id are checked. For example, id 42 with
                // logged-in client 42 is shown, while logged-out or client 17 is dropped. A
                // message without an id is always shown.
                if (verifyUserId)
                {
                    if (ClientId != 0)
                    {
                        if (DroidManager.Context == null)
                        {
                            DroidManager.Context = context;
                        }

                        if (DroidManager.GetInstance().UserLogged && DroidManager.GetInstance().GetUserProfile().ClientID == ClientId)
                        {
                            // This message came from a session tied to the current userID, therefore it is permissable to send the message to the current session.
                        }
                        else
                        {
                            // Ignore silently the message since we have detected a User login mismatch
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Log.WriteLine(TraceLevel.Error, e.Message, "NotificationObject->Notify");

                // When the identity check throws, messages carrying a client id are dropped and
                // only those without one continue.
                if (verifyUserId)
                {
                    if (ClientId != 0)
                    {
                        // Ignore silently the message since we have detected a User login mismatch
                        return;
                    }
                }
            }

            // Tapping opens RootActivity in a fresh task that replaces the existing activities,
            // with the message under UniversalKey.
            Intent intent = new Intent(context, typeof(RootActivity));
            intent.PutExtra(UniversalKey, Bundle);
            intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask); //FLAG_ACTIVITY_NEW_TASK and FLAG_ACTIVITY_CLEAR_TASK
            // Request code 0 with OneShot makes every notification share one PendingIntent slot;
            // UpdateCurrent puts this message's extras in it.
            var pendingIntent = PendingIntent.GetActivity(context, 0, intent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Mutable);

            int smallicon = 0;
            if ((int)Build.VERSION.SdkInt >= 23)
            {
                smallicon = Resource.Drawable.ic_notification;
            }
            else
            {
                smallicon = Resource.Drawable.ic_notification;
            }

            // Notification.Builder with a channel id and NotificationChannel both require API 26
            // or later.
            var notificationBuilder = new Notification.Builder(context, NOTIFICATION_CHANNEL_ID)
                        .SetContentIntent(pendingIntent)
                        .SetContentTitle(NotificationTitle)
                        .SetContentText(NotificationBody)
                        .SetStyle(new Notification.BigTextStyle().BigText(NotificationBody))
                        .SetSmallIcon(smallicon);

            // The channel is created on every call. Android ignores re-creation of an existing id
            // apart from name and description, so sound and importance stay as first set.
            var channel = new NotificationChannel(NOTIFICATION_CHANNEL_ID, NOTIFICATION_CHANNEL_NAME, NotificationImportance.Default);
            channel.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification), new AudioAttributes.Builder().SetContentType(AudioContentType.Sonification).SetUsage(AudioUsageKind.NotificationRingtone).Build());
            var notificationManager = context.GetSystemService(Context.NotificationService) as NotificationManager;
            notificationManager.CreateNotificationChannel(channel);
            // Posting with an id that is already showing replaces that notification.
            notificationManager.Notify(NotificationInternalId, notificationBuilder.Build());
            ShowNotificationDialog();
        }

        /// <summary>
        /// Logs the message first, then copies title and body from its notification payload.
        /// </summary>
        public NotificationObject(RemoteMessage bundle)
        {
            this.Bundle = bundle;
            Logging.Log.WriteLine(TraceLevel.Verbose, UnravelBundle(), "NotificationObject");
            var notification = Bundle.GetNotification();
            NotificationTitle = notification.Title;
            NotificationBody = notification.Body;
        }
    }
}
