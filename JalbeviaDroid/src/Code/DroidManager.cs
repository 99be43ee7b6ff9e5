/*
 * Holds the process-wide manager and a shared Context in static state. GetInstance creates the
 * manager on first use under a lock, with a second null check, so concurrent first callers receive
 * one instance. It installs the secure-storage implementation before constructing the manager.
 */
using Android.Content;
using Android.OS;
using MAUIUtils;
using WinRestBooking;

namespace Jalbevia.Droid.Code
{
    public static class DroidManager
    {
        #region Properties

        public static Context Context { get; set; }

        #endregion

        #region Attributes

        private static WinRestBookingManager _Instance;
        private static object locker = new object();

        public static WinRestBookingManager GetInstance()
        {
            if (_Instance != null)
            {
                return _Instance;
            }

            lock (locker)
            {
                if (_Instance == null)
                {
                    RestaurantApp.SecureStorage.Current = new MAUISecureStorage();
                    _Instance = new WinRestBookingManager(Configurations.GetApiKey(), Configurations.GetApiSecret(), Configurations.GetApiUrl(), 53, 1001, "YOUR_APP_SECRET");
                }
            }

            return _Instance;
        }

        #endregion
    }
}
