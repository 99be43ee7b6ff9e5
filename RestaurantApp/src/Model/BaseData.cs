using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// The start-up data of the app: shopping centres, featured stores, suggested products and languages.
    /// </summary>
    public class BaseData
    {
        public List<Shopping> Shoppings { get; set; }
        public List<StoreObject> NewStores { get; set; }
        public List<StoreObject> StoresWithShadow { get; set; }
        public List<SectionProductObject> SuggestedProducts { get; set; }
        public List<Language> Languages { get; set; }
    }

    /// <summary>
    /// A shopping centre that holds stores.
    /// </summary>
    public class Shopping
    {
        public long ShoppingID { get; set; }
        public string Name { get; set; }
    }
}
