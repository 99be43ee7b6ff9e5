using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A log line of the app sent to the booking middleware.
    /// </summary>
    public class ApplicationClientLog
    {
        public string DeviceUID { get; set; }
        public DateTime LogDate { get; set; }
        public int LogLevel { get; set; }
        public string Message { get; set; }
        public string Route { get; set; }
    }
}
