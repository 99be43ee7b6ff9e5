// Stands in for Google Play services and Firebase as services of the device: GoogleApiAvailability (the host sets the
// status; Success by default), Android.Gms.Tasks.Task with AsAsync, FirebaseApp, the instance id (the device's token),
// FirebaseMessaging topic subscriptions and FirebaseAnalytics events (recorded for the host), and the messaging
// service with RemoteMessage: the host delivers a push to the app's service (Device.DeliverPush), and the first
// token goes to its OnNewToken when the app first initializes Firebase.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Content;
using Android.OS;
using AndroidHost;

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
        public const int ServiceVersionUpdateRequired = 2;
        public const int ServiceDisabled = 3;
        public const int ServiceInvalid = 9;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        GoogleApiAvailability() { }
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public int IsGooglePlayServicesAvailable(Context context) => Device.Require().PlayServicesStatus;
        public bool IsUserResolvableError(int errorCode) => errorCode is ConnectionResult.ServiceMissing or ConnectionResult.ServiceVersionUpdateRequired or ConnectionResult.ServiceDisabled or ConnectionResult.ServiceInvalid;
        public string GetErrorString(int errorCode) => errorCode switch
        {
            ConnectionResult.Success => "SUCCESS",
            ConnectionResult.ServiceMissing => "SERVICE_MISSING",
            ConnectionResult.ServiceVersionUpdateRequired => "SERVICE_VERSION_UPDATE_REQUIRED",
            ConnectionResult.ServiceDisabled => "SERVICE_DISABLED",
            ConnectionResult.ServiceInvalid => "SERVICE_INVALID",
            _ => "UNKNOWN_ERROR_CODE(" + errorCode + ")",
        };
    }
}

namespace Android.Gms.Tasks
{
    /// <summary>A result that comes later (from the thread pool).</summary>
    public class Task : Java.Lang.Object
    {
        internal readonly System.Threading.Tasks.TaskCompletionSource<Java.Lang.Object> Completion = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task() { }
        public bool IsComplete => Completion.Task.IsCompleted;
        public bool IsSuccessful => Completion.Task.IsCompletedSuccessfully;
        public Java.Lang.Object Result => Completion.Task.Result;
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static async System.Threading.Tasks.Task<TResult> AsAsync<TResult>(this Android.Gms.Tasks.Task task) where TResult : class
            => (TResult)(object)await task.Completion.Task;
    }
}

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object
    {
        FirebaseApp() { }
        static readonly FirebaseApp app = new FirebaseApp();

        /// <summary>The first call on a device hands its token to the app's messaging service.</summary>
        public static FirebaseApp InitializeApp(Context context) { Device.Require().FirebaseInitialized(); return app; }
    }
}

namespace Firebase.Iid
{
    public interface IInstanceIdResult
    {
        string Id { get; }
        string Token { get; }
    }

    public class FirebaseInstanceId : Java.Lang.Object
    {
        FirebaseInstanceId() { }
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>The device's token, given on the thread pool.</summary>
        public Android.Gms.Tasks.Task GetInstanceId()
        {
            var task = new Android.Gms.Tasks.Task();
            var device = Device.Require();
            device.RunInBackground(() => task.Completion.SetResult(new Result(device.FirebaseToken)));
            return task;
        }

        sealed class Result : Java.Lang.Object, IInstanceIdResult
        {
            public Result(string token) { Token = token; Id = token.Split(':')[0]; }
            public string Id { get; }
            public string Token { get; }
        }
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessaging : Java.Lang.Object
    {
        FirebaseMessaging() { }
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        /// <summary>Records the topic; a "/topics/" prefix is dropped with a warning, an invalid name throws.</summary>
        public Android.Gms.Tasks.Task SubscribeToTopic(string topic)
        {
            if (topic != null && topic.StartsWith("/topics/"))
            {
                Android.Util.Log.Warn("FirebaseMessaging", "Format /topics/topic-name is deprecated. Only 'topic-name' should be used in SubscribeToTopic.");
                topic = topic.Substring(8);
            }
            if (topic == null || !Regex.IsMatch(topic, "^[a-zA-Z0-9-_.~%]{1,900}$"))
                throw new Java.Lang.IllegalArgumentException($"Invalid topic name: {topic} does not match the allowed format [a-zA-Z0-9-_.~%]{{1,900}}.");
            Device.Require().Subscribe(topic);
            var task = new Android.Gms.Tasks.Task();
            task.Completion.SetResult(null);
            return task;
        }
    }

    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnNewToken(string token) { }
        public virtual void OnMessageReceived(RemoteMessage message) { }
    }

    public class RemoteMessage : Java.Lang.Object, IParcelable
    {
        readonly Notification notification;

        internal RemoteMessage(string messageId, string title, string body, IDictionary<string, string> data)
        {
            MessageId = messageId;
            Data = new Dictionary<string, string>(data ?? new Dictionary<string, string>());
            if (title != null || body != null) notification = new Notification(title, body);
        }

        public string MessageId { get; }
        public string CollapseKey => null;
        public IDictionary<string, string> Data { get; }
        /// <summary>Null for a message that carries only data.</summary>
        public Notification GetNotification() => notification;
        public override string ToString() => "RemoteMessage{" + MessageId + "}";

        public class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body) { Title = title; Body = body; }
            public string Title { get; }
            public string Body { get; }
        }
    }
}

namespace Firebase.Analytics
{
    /// <summary>Events go to the device's list (Device.AnalyticsEvents); the current screen is a "screen_view" event.</summary>
    public sealed class FirebaseAnalytics : Java.Lang.Object
    {
        FirebaseAnalytics() { }
        static readonly FirebaseAnalytics instance = new FirebaseAnalytics();
        public static FirebaseAnalytics GetInstance(Context context) => instance;

        /// <summary>Only on the UI thread; elsewhere it is ignored with a warning.</summary>
        public void SetCurrentScreen(Android.App.Activity activity, string screenName, string screenClassOverride)
        {
            var device = Device.Require();
            if (!device.IsUiThread) { Android.Util.Log.Warn("FA", "setCurrentScreen must be called from the main thread"); return; }
            device.LogAnalytics("screen_view", new Dictionary<string, string> { ["screen_name"] = screenName, ["screen_class"] = screenClassOverride ?? activity?.GetType().Name });
        }

        public void LogEvent(string name, Bundle parameters)
            => Device.Require().LogAnalytics(name, parameters?.Entries.ToDictionary(e => e.Key, e => e.Value?.ToString()) ?? new Dictionary<string, string>());
    }
}
