/*
 * Records a zone's stock for one resource type; Stock may be null.
 */
using Logging;

namespace RestaurantApp.Model
{
    public class ResourceZoneStock
    {
        public long ResourceZoneID { get; set; }
        public long ResourceTypeID { get; set; }
        public int? Stock { get; set; }
    }
}
