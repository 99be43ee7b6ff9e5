/*
 * Holds one 64-bit integer as a settable object property.
 */
namespace RestaurantApp.Model
{
    public class Long
    {
        public long Value { get; set; }
    }
}
