using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// One use of the app on a device, from its start until it is closed.
    /// </summary>
    public class ApplicationAnalyticsSession
    {
        public string DeviceUID { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
