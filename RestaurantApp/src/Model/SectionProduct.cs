/*
 * Describes a product as listed in a section, including pricing, ratings, stock and the daily time
 * window for daily products. The daily window is kept as two text fields. GetDailyStartTime and
 * GetDailyEndTime turn them into TimeSpan values, logging any parse error and falling back to
 * zero.
 */
using Logging;
using System;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    public class SectionProduct : GenericObject
    {

        /// <summary>
        /// Can be a normal product or a daily one
        /// </summary>
        public enum SuggestionModeEnum
        {
            OutsideMenu = 1,
            InsideMenu = 2,
            Both = 3
        }

        public long ProductID { get; set; }
        public Int64? ProductFamilyID { get; set; }
        public long CompanyID { get; set; }
        public Int32? ProductTypeID { get; set; }
        public string ProductExternalName { get; set; }
        public Int32 Position { get; set; }
        public decimal? Price { get; set; }
        public Decimal? AverageRating { get; set; }
        public Int32 TotalVotes { get; set; }
        public bool IsDailyProduct { get; set; }
        public string DailyStartTime { get; set; }
        public string DailyEndTime { get; set; }
        public long? ProductExternalID { get; set; }
        public int? ProductionTime { get; set; }
        public int? ProductionTimeType { get; set; }
        public long? ProductBase { get; set; }
        public decimal? MaxQuantityPerRequest { get; set; }
        public string NutritionalLink { get; set; }
        public decimal? Stock { get; set; }
        public long? ProductParentId { get; set; }
        public string SKU { get; set; }
        public string BarCode { get; set; }
        public string ProductType { get; set; }

        public bool? Available { get; set; }

        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Stored as a nullable Int16 rather than SuggestionModeEnum; the values 1 to 3 match that
        /// enum's members.
        /// </summary>
        public Int16? SuggestionMode { get; set; }

        public TimeSpan GetDailyStartTime()
        {
            try
            {
                // Expects hours:minutes:seconds, so "12:30:00" gives 12 h 30 min; any parts after
                // the third are ignored.
                var parts = DailyStartTime.Split(':');
                // TimeSpan accepts hours of 24 or more, so "25:00:00" becomes one day and one hour
                // instead of failing.
                return new TimeSpan(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProduct->GetDailyStartTime");
            }
            // Reached after logging when DailyStartTime is null, has fewer than three parts or
            // contains a non-number, so callers can't tell a failure from midnight;
            // GetDailyEndTime falls back the same way.
            return new TimeSpan();
        }

        public TimeSpan GetDailyEndTime()
        {
            try
            {
                var parts = DailyEndTime.Split(':');
                return new TimeSpan(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProduct->GetDailyEndTime");
            }
            return new TimeSpan();
        }
    }
}
