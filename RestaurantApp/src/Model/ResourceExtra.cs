using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    /// <summary>
    /// An extra that can be booked with a resource type, and its price.
    /// </summary>
    public class ResourceExtra
    {
        public long ResourceTypeExtraID { get; set; }
        public decimal? Price { get; set; }

        /// <summary>
        /// The extras a store offers with a resource type; null on failure.
        /// </summary>
        public static List<ResourceExtra> Get(Manager manager, long storeID, long resourceTypeID)
        {
            string request = "api/resource/GetResourceExtras?storeId=" + storeID + "&resourceTypeId=" + resourceTypeID;
            try
            {
                return Utils.Deserialize<List<ResourceExtra>>(manager.http.getRestResponse(request));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "ResourceExtra->Get");
                return null;
            }
        }
    }
}
