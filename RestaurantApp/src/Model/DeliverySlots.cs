using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A delivery time slot a store offers on a day of the week (0 = Sunday).
    /// </summary>
    public class DeliverySlots
    {
        public long DeliverySlotTypeId { get; set; }
        public int DayOfWeek { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }

        /// <summary>
        /// The store's delivery slots; null on failure.
        /// </summary>
        public static List<DeliverySlots> GetDeliverySlots(Manager manager, StoreObject store)
        {
            try
            {
                return Utils.Deserialize<List<DeliverySlots>>(manager.http.getRestResponse($"api/query/GetDeliverySlots?storeID={store.store.StoreID}"));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "DeliverySlots->GetDeliverySlots");
                return null;
            }
        }
    }
}
