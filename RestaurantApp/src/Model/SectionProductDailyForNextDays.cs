/*
 * Describes when a product is offered as a daily item on an upcoming day, holding the weekday, the
 * date, and a start and end time as text. The properties turn that text into TimeSpan or DateTime
 * values. They catch and log parse errors and fall back to a default instead of throwing.
 */
using Logging;
using System;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    public class SectionProductDailyForNextDays
    {
        public long ProductID { get; set; }
        public Int32 DailyDayOfWeek { get; set; }
        public DateTime? DailyDate { get; set; }
        public string DailyStartTime { get; set; }
        public string DailyEndTime { get; set; }

        public TimeSpan TimeDailyStart
        {
            get
            {
                try
                {
                    // A null or empty time skips parsing without logging and yields zero, while
                    // malformed text is logged and also yields zero; TimeDailyEnd follows the same
                    // rules.
                    if (!string.IsNullOrEmpty(DailyStartTime))
                    {
                        var p = DailyStartTime.Split(':');
                        // "08:15:00" gives 8 h 15 min; any extra colon-separated parts are
                        // ignored.
                        return new TimeSpan(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductDailyForNextDays->TimeDailyStart->get");
                }
                return new TimeSpan();
            }

        }

        public TimeSpan TimeDailyEnd
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(DailyEndTime))
                    {
                        var p = DailyEndTime.Split(':');
                        return new TimeSpan(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductDailyForNextDays->TimeDailyEnd->get");
                }
                return new TimeSpan();

            }
        }

        public DateTime DateTimeStart
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(DailyStartTime))
                    {
                        // Needs both a start time and a date; the date's year, month and day are
                        // combined with the parsed time, and the date's own time part is
                        // discarded.
                        if (DailyDate != null)
                        {
                            var p = DailyStartTime.Split(':');

                            return new DateTime(
                                DailyDate.Value.Year,
                                DailyDate.Value.Month,
                                DailyDate.Value.Day,
                                int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2])
                                );
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductDailyForNextDays->DateTimeStart->get");
                }
                // Falls back to the current local moment when either input is missing or parsing
                // fails, including hours above 23, which the DateTime constructor rejects.
                return DateTime.Now;
            }
        }
    }
}
