/*
 * Holds a postal address as plain settable properties, with an optional EntityID and no checks or
 * behaviour of its own.
 */
namespace RestaurantApp.Model
{
    /// <summary>
    /// A client's postal address.
    /// </summary>
    public class Address
    {
        public long AddressID { get; set; }
        public long? EntityID { get; set; }
        public string Description { get; set; }
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string ZipCodeCity { get; set; }
        public string City { get; set; }
    }
}
