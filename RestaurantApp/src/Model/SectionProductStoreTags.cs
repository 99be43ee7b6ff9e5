using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    /// <summary>
    /// An extra code (such as a barcode) under which a product is found in a store.
    /// </summary>
    public class SectionProductStoreTags
    {
        public string Tag { get; set; }
        public long StoreID { get; set; }
        public long ProductID { get; set; }

        /// <summary>
        /// The tags configured for a store; null on failure.
        /// </summary>
        public static List<SectionProductStoreTags> GetSectionProductStoreTags(Manager manager, StoreObject store)
        {
            try
            {
                return Utils.Deserialize<List<SectionProductStoreTags>>(manager.http.getRestResponse($"api/query/GetProductStoreTags?storeID={store.store.StoreID}"));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductStoreTags->GetSectionProductStoreTags");
            }
            return null;
        }
    }
}
