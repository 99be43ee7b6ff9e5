using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A daily time window in which a product is sold, as "hh:mm:ss" strings; a missing start is midnight, a missing end the end of the day.
    /// </summary>
    public class SectionProductDailyTypeProduct
    {
        public string StartTime { get; set; }
        public string EndTime { get; set; }

        public TimeSpan TimeDailyStart => TimeSpan.TryParse(StartTime, out TimeSpan start) ? start : TimeSpan.Zero;

        public TimeSpan TimeDailyEnd => TimeSpan.TryParse(EndTime, out TimeSpan end) ? end : new TimeSpan(23, 59, 59);
    }
}
