/*
 * Holds point, redemption and discount totals for a card, stamped with a CacheTime.
 */
using System;

namespace RestaurantApp
{
    public class CardStatistic
    {
        public double PointsEarned { get; set; }
        public double PointsRedeemed { get; set; }
        public int NRedeemed { get; set; }
        public double Discount { get; set; }
        public DateTime CacheTime { get; set; }
    }
}
