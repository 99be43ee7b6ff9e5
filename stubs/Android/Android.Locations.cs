// Stands in for Android.Locations: the location service answers from fixes the host sets per provider
// (Device.SetLocation), and a single-update request is answered, on its looper, when the host delivers a fix.
using Android.OS;

namespace Android.Locations
{
    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2,
    }

    public enum Accuracy
    {
        NoRequirement = 0,
        Fine = 1,
        Coarse = 2,
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class Criteria : Java.Lang.Object
    {
        public Accuracy Accuracy { get; set; }
    }

    public class Location : Java.Lang.Object
    {
        public Location(string provider) { Provider = provider; }
        public Location(Location l) { Provider = l.Provider; Latitude = l.Latitude; Longitude = l.Longitude; Time = l.Time; }
        public string Provider { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>UTC milliseconds since 1970.</summary>
        public long Time { get; set; }
        public override string ToString() => System.FormattableString.Invariant($"Location[{Provider} {Latitude},{Longitude} t={Time}]");
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        internal LocationManager() { }

        /// <summary>A copy of the host's last fix for the provider, or null; needs a location permission.</summary>
        public Location GetLastKnownLocation(string provider) => AndroidHost.Device.Require().LastKnownLocation(provider);

        /// <summary>The listener gets the next fix the host delivers, on the looper's thread.</summary>
        public void RequestSingleUpdate(Criteria criteria, ILocationListener listener, Looper looper) => AndroidHost.Device.Require().RequestSingleLocation(listener);

        /// <summary>Drops the listener's pending request, if any.</summary>
        public void RemoveUpdates(ILocationListener listener) => AndroidHost.Device.Require().RemoveLocationRequest(listener);
    }
}
