using Logging;
using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// Places a product on a store's daily menu for one day of the week.
    /// </summary>
    public class SectionProductDaily : GenericObject
    {
        public long SectionProductDailyID { get; set; }
        public Int16 SectionProductDailyTypeID { get; set; }
        public long ProductID { get; set; }
        public long StoreID { get; set; }
        public Int16 DayOfWeek { get; set; }
        /// <summary>
        /// Used for the Product Order on the Store's Menu page.
        /// </summary>
        public Int32 Position { get; set; }
    }
}
