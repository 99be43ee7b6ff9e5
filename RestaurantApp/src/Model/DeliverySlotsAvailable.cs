using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A delivery slot still free on a given date.
    /// </summary>
    public class DeliverySlotsAvailable
    {
        public long DeliverySlotTypeId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        /// <summary>
        /// The store's free delivery slots for an order of the given total; null on failure.
        /// </summary>
        public static List<DeliverySlotsAvailable> GetDeliverySlotsAvailable(Manager manager, StoreObject store, decimal total)
        {
            try
            {
                string path = $"api/query/GetDeliverySlotsAvailable?storeID={store.store.StoreID}&total={total.ToString(CultureInfo.InvariantCulture)}";

                return Utils.Deserialize<List<DeliverySlotsAvailable>>(manager.http.getRestResponse(path));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "DeliverySlotsAvailable->GetDeliverySlotsAvailable");
                return null;
            }
        }
    }
}
