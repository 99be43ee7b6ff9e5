using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A product suggested together with another product.
    /// </summary>
    public class SectionProductSuggestion
    {
        public long ProductID { get; set; }
        public long ProductSuggestionID { get; set; }

        /// <summary>
        /// The store's cached products suggested with a product, in the order given; null on failure.
        /// excludedFreeQuantity leaves out suggestions offered free.
        /// </summary>
        public static List<SectionProductObject> Get(Manager manager, long productID, long storeID, bool excludedFreeQuantity = false)
        {
            try
            {
                var suggestions = Utils.Deserialize<List<SectionProductSuggestion>>(manager.http.getRestResponse($"api/query/GetProductSuggestions?productID={productID}&storeID={storeID}&excludedFreeQuantity={excludedFreeQuantity}"));
                manager._PRODUCTS_.TryGetValue(storeID, out List<SectionProductObject> products);
                if (suggestions == null || products == null)
                    return new List<SectionProductObject>();
                return suggestions.Select(s => products.FirstOrDefault(p => p.product.ProductID == s.ProductSuggestionID)).Where(p => p != null).ToList();
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductSuggestion->Get");
            }
            return null;
        }
    }
}
