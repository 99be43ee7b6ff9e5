using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// The start-up answer of the booking middleware, before its stores and products are converted.
    /// </summary>
    public class BaseDataResult
    {
        public List<Shopping> Shoppings { get; set; }
        public StoreResult NewStores { get; set; }
        public StoreResult StoresWithShadow { get; set; }
        public ProductsResult SuggestedProducts { get; set; }
        public List<Language> Languages { get; set; }
    }
}
