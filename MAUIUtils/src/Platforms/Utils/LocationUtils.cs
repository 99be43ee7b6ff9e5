using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Util;

using AndroidX.Core.App;
using AndroidX.Core.Content;

using Java.Lang;

using System;
using System.Threading.Tasks;

namespace MAUIUtils.Platforms.Utils
{ 
	public static class LocationUtils
	{
		private class LocationListener : Java.Lang.Object, ILocationListener
		{
			public bool LocationChanged { get; private set; }
			public Location Location { get; private set; }

			void ILocationListener.OnLocationChanged(Location location)
			{
				LocationChanged = true;
				Location = location;
			}

			void ILocationListener.OnProviderDisabled(string provider)
			{
			}

			void ILocationListener.OnProviderEnabled(string provider)
			{
			}

			void ILocationListener.OnStatusChanged(string provider, Availability status, Bundle extras)
			{
			}
		}

		/// <summary>
		/// Must match the request code the activity forwards to HandlePermissionRequestResult.
		/// </summary>
		public const int LocationRequestCode = 32000;

		/// <summary>
		/// Call from the activity's permission-result callback. Raises LocationPermissionGranted
		/// only for LocationRequestCode and only when fine location was granted. The bounds check
		/// covers result arrays shorter than the permissions array.
		/// </summary>
		public static void HandlePermissionRequestResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
			if (requestCode != LocationRequestCode)
			{
				return;
			}

			var permIndex = Array.IndexOf(permissions, global::Android.Manifest.Permission.AccessFineLocation);
			if (permIndex < 0)
			{
				return;
			}

			if ((permIndex < grantResults.Length) && (grantResults[permIndex] == Permission.Granted))
			{
				LocationPermissionGranted?.Invoke(null, EventArgs.Empty);
			}
		}

		public static event EventHandler LocationPermissionGranted;

		/// <summary>
		/// Without permission, this asks for it and returns null. Callers can retry after
		/// LocationPermissionGranted.
		/// </summary>
		public static Location GetLastKnownLocation(Activity context)
		{
			if (HasLocationPermission(context) == false)
			{
				RequestLocationPermission(context);

				return null;
			}

			LocationManager locationManager = context.GetSystemService(Context.LocationService) as LocationManager;

			// Future expansion could include logic to determine which provider is better/
			// more accurate and flag it for use.
			Location locationGps = locationManager.GetLastKnownLocation(LocationManager.GpsProvider);
			Location locationNetwork = locationManager.GetLastKnownLocation(LocationManager.NetworkProvider);

			// If neither found passive?  DNE Maybe
			if (locationGps == null && locationNetwork == null)
			{
				return null;
			}

			// If one is null return the other
			if (locationGps != null ^ locationNetwork != null)
			{
				return locationGps ?? locationNetwork;
			}

			// Determine the more recent location
			Location location = (locationGps.Time > locationNetwork.Time) ? locationGps : locationNetwork;

			// Determine if it's been over 15 minutes on the time.  If so request updated location.
			// If it hasn't been 15 minutes use what we have.  Too many requests for locations can be expensive in time / battery / etc
			DateTime lastLocationTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(location.Time);
			// For example, a fix 20 minutes old is still returned, while a fresh one is requested
			// in the background.
			if (DateTime.UtcNow - lastLocationTime > TimeSpan.FromMinutes(15))
			{
				// Fire and forget this call.  It'll get cached and next time a request comes in should be updated.
				// Next time this app is in focus it'll potentially request it again.
				_ = Task.Run(async () =>
								{
									await GetCurrentLocation(context);
								});
			}

			return location;
		}

		/// <summary>
		/// Waits at most 20 × 50 ms, about one second. Returns null when no fix arrived in that
		/// time or permission is missing.
		/// </summary>
		public static async Task<Location> GetCurrentLocation(Activity context)
		{
			if (HasLocationPermission(context) == false)
			{
				return null;
			}

			LocationManager locationManager = context.GetSystemService(Context.LocationService) as LocationManager;
			Criteria criteria = new Criteria { Accuracy = Accuracy.Fine };

			LocationListener locationListener = new LocationListener();
			// The update is delivered on the main looper, so the listener's fields are set on the
			// UI thread while this method polls them.
			locationManager.RequestSingleUpdate(criteria, locationListener, context.MainLooper);

			const int MaxRetries = 20;
			int tryCount = 0;
			while (locationListener.LocationChanged == false && tryCount < MaxRetries)
            {
				await Task.Delay(50);
				tryCount++;
			}
			// A request still unanswered is dropped.
			locationManager.RemoveUpdates(locationListener);

			return locationListener.Location;
		}

		public static bool HasLocationPermission(Context context)
        {
			return ContextCompat.CheckSelfPermission(context, global::Android.Manifest.Permission.AccessFineLocation) == Permission.Granted;
		}

		public static void RequestLocationPermission(Activity activity)
		{
			ActivityCompat.RequestPermissions(activity, new string[] { Manifest.Permission.AccessFineLocation }, LocationRequestCode);
		}
	}
}
