using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A store list answer: the stores, and the characteristics of all of them keyed by StoreID.
    /// </summary>
    public class StoreResult
    {
        public List<StoreObject> Stores { get; set; }
        public List<StoreObject.Characteristic> Characteristic { get; set; }
    }
}
