using AndroidHost;
using Backend;
using Jalbevia.Droid.Code;
using System;
using WinRestBooking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalbeviaDroid.Tests
{
    /// <summary>
    /// One device and one back end for the whole run (the app keeps its manager in a static), and
    /// the app launched as its launcher is: with the extras that point it at the back end.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public BackendServer Backend { get; } = BackendServer.Start();
        public Device Device { get; }

        public AppFixture()
        {
            Device = Device.Boot(new DeviceSettings()
            {
                PackageName = "pt.jalbevia.android",
                ResourceType = typeof(Jalbevia.Droid.Resource),
                EchoLog = false,
                GrantedPermissions = { Android.Manifest.Permission.AccessFineLocation }
            });
        }

        public WinRestBookingManager Manager => DroidManager.GetInstance();

        /// <summary>
        /// Closes whatever runs, starts the app again and gives the first screen.
        /// </summary>
        public string Launch()
        {
            foreach (var activity in Device.Activities)
            {
                Device.Invoke(() => activity.Finish());
            }
            var intent = new Android.Content.Intent();
            intent.PutExtra("ApiUrl", Backend.Address);
            intent.PutExtra("ApiKey", "app-key");
            intent.PutExtra("ApiSecret", "app-secret");
            intent.PutExtra("LoyaltyUrl", Backend.Address);
            Device.Start<LauncherActivity>(intent);
            return Screen();
        }

        public string Screen()
        {
            Device.RunUntilIdle();
            return Device.Render();
        }

        public string Tap(string idNameOrText)
        {
            Device.Tap(idNameOrText);
            return Screen();
        }

        /// <summary>
        /// Logs the client in as the app's login screen does, or out when phone is null.
        /// </summary>
        public void LogIn(string phone, string password = null)
        {
            if (phone == null)
            {
                Manager.UserLogout();
                return;
            }
            Assert.True(Manager.LoyaltyManager.LoginWithPhone(phone, password));
        }

        public void Dispose()
        {
            Device.Dispose();
            Backend.DisposeAsync().AsTask().Wait();
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
