/*
 * Abstract view of the host's .NET Framework release, installed runtimes and app version, shared
 * through the settable static Current.
 */
namespace RestaurantApp {

    public abstract class HostSystem
    {
        public abstract int? NETFrameworkRelease
        {
            get;
        }

        public abstract string NETRuntimes
        {
            get;
        }

        public abstract int? AppVersion
        {
                get;
        }

        public static HostSystem Current { get; set; }
    }
}
