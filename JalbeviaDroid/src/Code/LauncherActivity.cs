using System.Diagnostics;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using MAUIUtils.Platforms;
using MAUIUtils.Platforms.Utils;

namespace Jalbevia.Droid.Code
{
    /// <summary>
    /// Entry of the app. The launch extras ApiUrl, ApiKey and ApiSecret select the Manual
    /// configuration and LoyaltyUrl the loyalty API; without them the debug configuration is used.
    /// It registers the log listener and the screen metrics, then hands over to RootActivity.
    /// </summary>
    [Activity(MainLauncher = true, Theme = "@style/JalbeviaAppTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LauncherActivity : Android.App.Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            string apiUrl = Intent.GetStringExtra("ApiUrl");
            if (apiUrl != null)
            {
                Configurations.SetApiUrl(apiUrl);
                Configurations.SetApiKey(Intent.GetStringExtra("ApiKey") ?? "");
                Configurations.SetApiSecret(Intent.GetStringExtra("ApiSecret") ?? "");
                Configurations.AppKey = Configurations.AppKeys.Manual;
            }
            else
            {
                Configurations.AppKey = Configurations.AppKeys.PortugalDebug;
            }

            string loyaltyUrl = Intent.GetStringExtra("LoyaltyUrl");
            if (loyaltyUrl != null)
            {
                RestaurantApp.Loyalty.Url = loyaltyUrl;
            }

            if (!Trace.Listeners.OfType<AndroidTraceListener>().Any())
            {
                Trace.Listeners.Add(new AndroidTraceListener("Tag=Jalbevia"));
            }
            ScreenUtils.InitializeScreenUtils(Resources.DisplayMetrics);

            StartActivity(new Intent(this, typeof(RootActivity)));
            Finish();
        }
    }
}
