using System;

namespace RestaurantApp
{
    /// <summary>
    /// A pushed update telling a kiosk to reload its store data and/or its configuration.
    /// </summary>
    public class KioskConfigurationUpdateEventArgs : EventArgs
    {
        public KioskConfigurationUpdateEventArgs(bool? store, bool? kioskConfiguration)
        {
            Store = store;
            KioskConfiguration = kioskConfiguration;
        }

        public bool? Store { get; }
        public bool? KioskConfiguration { get; }
    }
}
