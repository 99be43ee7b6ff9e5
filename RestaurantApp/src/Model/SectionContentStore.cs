/*
 * Links a content item to one store by their IDs.
 */
using Logging;

namespace RestaurantApp.Model
{
    public class SectionContentStore : GenericObject
    {
        public long? ID { get; set; }
        public long ContentID { get; set; }
        public long StoreID { get; set; }
    }
}
