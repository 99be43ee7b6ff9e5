using Logging;
using System;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A set menu: a product whose choices are offered level by level.
    /// </summary>
    public class SectionProductMenu
    {
        public long ProductMenuID { get; set; }
        public long ProductID { get; set; }

        /// <summary>
        /// The menu of a product in a store; null when the product is not a menu or on failure.
        /// </summary>
        public static SectionProductMenu get(Manager manager, long productID, long storeID)
        {
            try
            {
                return Utils.Deserialize<SectionProductMenu>(manager.http.getRestResponse($"api/query/GetProductMenu?productID={productID}&storeID={storeID}"));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductMenu->get");
            }
            return null;
        }

        /// <summary>
        /// The menu with this id in a store; null when unknown or on failure.
        /// </summary>
        public static SectionProductMenu getById(Manager manager, long productMenuID, long storeID)
        {
            try
            {
                return Utils.Deserialize<SectionProductMenu>(manager.http.getRestResponse($"api/query/GetProductMenuByID?productMenuID={productMenuID}&storeID={storeID}"));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductMenu->getById");
            }
            return null;
        }
    }
}
