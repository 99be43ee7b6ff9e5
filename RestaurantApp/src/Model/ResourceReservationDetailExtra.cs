/*
 * Holds one extra added to a reservation line, with its resource type, quantity, value and display
 * name.
 */
namespace RestaurantApp.Model
{
    public class ResourceReservationDetailExtra
    {
        public long ResourceReservationDetailExtraID { get; set; }
        public long ResourceReservationDetailID { get; set; }
        public long ResourceTypeID { get; set; }
        public int Quantity { get; set; }
        public decimal Value { get; set; }
        public string Name { get; set; }
    }
}
