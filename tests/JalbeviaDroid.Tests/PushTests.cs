/*
 * Checks the app's push handling against the fixture's middleware. A new messaging token must be
 * stored locally and registered with the logged client. Startup fetches a token only when none is
 * stored, joins the notification topics and creates the notification channel. Incoming pushes are
 * posted only when they target no client or the logged one, and a missing location permission is
 * asked for once, with the grant raised as an event. Tests that change the device's SDK level,
 * permissions or login restore them in finally.
 */
using Jalbevia.Droid.Code;
using MAUIUtils.Platforms.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace JalbeviaDroid.Tests
{
    [Collection("App")]
    public class PushTests
    {
        private readonly AppFixture App;

        public PushTests(AppFixture app)
        {
            App = app;
        }

        /// <summary>
        /// Looks up the middleware's device record under this install's UUID, which is the key the
        /// app's registration writes.
        /// </summary>
        private Backend.MiddlewareState.Device RegisteredDevice()
        {
            return App.Backend.Middleware.Devices[App.Manager.GetUUID()];
        }

        [Fact]
        public void ANewTokenReachesTheBackEndWithTheLoggedClient()
        {
            App.Launch();
            App.LogIn("934567890", "Segredo2");
            try
            {
                // Calling OnNewToken directly stands in for the platform handing the service a
                // fresh token.
                new FirebaseNotifications.FirebaseMessagingService().OnNewToken("token-bruno");

                // ClientId is nullable, so .Value also fails the test if the device was registered
                // without a client.
                Assert.Equal(("token-bruno", 5001L, "standin"), (RegisteredDevice().FCMToken, RegisteredDevice().ClientId.Value, RegisteredDevice().DeviceName));
                Assert.Equal("token-bruno", App.Manager.GetFCMToken());
            }
            finally
            {
                App.LogIn(null);
            }
        }

        [Fact]
        public void TheStartFetchesTheTokenOnlyWhenNoneIsStored()
        {
            // The first start of a device also hands its token to OnNewToken; both registrations end first.
            App.Launch();
            // The second launch lets the first-start registrations finish. Deleting the stored
            // token then forces the next start to fetch one from the device setting.
            App.Launch();
            RestaurantApp.SecureStorage.Current.DeleteKey("FCMToken");
            App.Device.Settings.FirebaseToken = "token-a";
            App.Launch();
            Assert.Equal("token-a", RegisteredDevice().FCMToken);
            Assert.Contains("global", App.Device.Topics);
            Assert.Contains(App.Device.NotificationChannels, channel => channel.Id == "pt.jalbevia.android");

            // With a token stored, a later start does not fetch, so the middleware keeps token-a
            // even though the device now offers token-b.
            App.Device.Settings.FirebaseToken = "token-b";
            App.Launch();
            Assert.Equal("token-a", RegisteredDevice().FCMToken);

            // Below API 26 there are no channels, but the start still joins the topics (the "/topics/" form warns).
            int Joined() => App.Device.LogLines.Count(line => line.Contains("/topics/topic-name is deprecated"));
            // Each start that joins the topics logs one deprecation warning, so the count goes up
            // by exactly one per launch.
            int before = Joined();
            App.Device.Settings.SdkInt = 25;
            try
            {
                App.Launch();
                Assert.Equal(before + 1, Joined());
            }
            finally
            {
                // The SDK level is put back for the other tests, which expect channels to exist.
                App.Device.Settings.SdkInt = 34;
            }
        }

        [Fact]
        public void APushIsPostedOnlyForNoClientOrTheLoggedOne()
        {
            App.Launch();
            App.LogIn("934567890", "Segredo2");
            try
            {
                // "5001" is the client id the token test expects for the logged client, so this
                // push is posted.
                App.Device.DeliverPush("Promoção", "Hoje há sobremesa", new Dictionary<string, string>() { { "clientId", "5001" } });
                Assert.Contains("notification \"Promoção\" \"Hoje há sobremesa\"", App.Screen());
                // A push for another client id is dropped: the earlier notification stays and this
                // one never shows.
                App.Device.DeliverPush("Outro", "Não é para ti", new Dictionary<string, string>() { { "clientId", "777" } });
                var screen = App.Screen();
                Assert.Contains("Hoje há sobremesa", screen);
                Assert.DoesNotContain("Não é para ti", screen);
                // Client id "0" targets everyone and is posted. Opening that notification starts
                // RootActivity.
                App.Device.DeliverPush("Todos", "Para todos", new Dictionary<string, string>() { { "clientId", "0" } });
                Assert.Contains("notification \"Todos\"", App.Screen());
                Assert.IsType<RootActivity>(App.Device.OpenNotification("Todos"));

                // With the app closed the push still shows.
                foreach (var activity in App.Device.Activities)
                {
                    // Each activity is finished on the device's thread through Invoke.
                    App.Device.Invoke(() => activity.Finish());
                }
                // With no activity left and no data at all, so no clientId, the push is still
                // posted.
                App.Device.DeliverPush("Fechada", "Com a app fechada", null);
                Assert.Contains("notification \"Fechada\"", App.Screen());
            }
            finally
            {
                App.LogIn(null);
            }
        }

        [Fact]
        public void LocationPermissionIsAskedWhenMissingAndTheAnswerHandedOn()
        {
            // Counts how often LocationPermissionGranted is raised. The handler is kept in a local
            // so finally can detach it from the static event.
            int granted = 0;
            EventHandler handler = (sender, e) => granted++;
            LocationUtils.LocationPermissionGranted += handler;
            App.Device.Revoke(Android.Manifest.Permission.AccessFineLocation);
            try
            {
                // With the permission revoked, launch shows a permission request. Answering yes
                // raises the event once after the screen settles.
                Assert.Contains("permission request", App.Launch());
                App.Device.AnswerPermission(true);
                App.Screen();
                Assert.Equal(1, granted);

                App.Launch();
                // Once granted, a later launch asks nothing.
                Assert.Empty(App.Device.PermissionRequests);
            }
            finally
            {
                LocationUtils.LocationPermissionGranted -= handler;
                App.Device.Grant(Android.Manifest.Permission.AccessFineLocation);
            }
        }
    }
}
