using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A product offered at one level of a set menu.
    /// </summary>
    public class SectionProductMenuProduct
    {
        public long ProductMenuID { get; set; }
        public long ProductID { get; set; }
        public int Level { get; set; }

        /// <summary>
        /// The menu entries that offer this product at this level; empty on failure.
        /// </summary>
        public static List<SectionProductMenuProduct> getByProductID(Manager manager, long productID, int level, long storeID)
        {
            return Get(manager, $"api/query/GetProductMenuProductsByProduct?productID={productID}&level={level}&storeID={storeID}", "getByProductID");
        }

        /// <summary>
        /// The entries of a menu, all levels; empty on failure.
        /// </summary>
        public static List<SectionProductMenuProduct> getByProductMenuID(Manager manager, long productMenuID, long storeID)
        {
            return Get(manager, $"api/query/GetProductMenuProducts?productMenuID={productMenuID}&storeID={storeID}", "getByProductMenuID");
        }

        private static List<SectionProductMenuProduct> Get(Manager manager, string path, string method)
        {
            try
            {
                return Utils.Deserialize<List<SectionProductMenuProduct>>(manager.http.getRestResponse(path)) ?? new List<SectionProductMenuProduct>();
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductMenuProduct->" + method);
            }
            return new List<SectionProductMenuProduct>();
        }
    }
}
