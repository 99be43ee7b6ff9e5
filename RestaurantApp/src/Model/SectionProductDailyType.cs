/*
 * Describes a company's named daily slot with start and end times kept as text, plus a comparer
 * that treats two slots as equal when their IDs match.
 */
using Logging;
using System;
using System.Collections.Generic;

namespace RestaurantApp.Model
{
    public class SectionProductDailyType : GenericObject
    {
        public long SectionProductDailyTypeID { get; set; }
        public long CompanyID { get; set; }
        public string Name { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }

        public TimeSpan StartTimeDate
        {
            get
            {
                // TimeSpan.Parse throws on null or malformed text, unlike the split-based parsers
                // in SectionProduct, which fall back to zero.
                return TimeSpan.Parse(StartTime);
            }
        }

        public TimeSpan EndTimeDate
        {
            get
            {
                return TimeSpan.Parse(EndTime);
            }
        }
    }

    /// <summary>
    /// Hashing by ID keeps GetHashCode consistent with Equals, so hash sets and Distinct group
    /// slots by ID alone.
    /// </summary>
    class SectionProductDailyTypeComparer : IEqualityComparer<SectionProductDailyType>
    {
        public bool Equals(SectionProductDailyType x, SectionProductDailyType y)
        {
            return x.SectionProductDailyTypeID == y.SectionProductDailyTypeID;
        }

        public int GetHashCode(SectionProductDailyType obj)
        {
            return obj.SectionProductDailyTypeID.GetHashCode();
        }
    }
}
