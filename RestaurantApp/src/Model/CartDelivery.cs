using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// Where and when a delivery order goes, and the contact of a client ordering as a guest.
    /// </summary>
    public class CartDelivery
    {
        public Address Address { get; set; }
        public string ClientName { get; set; }
        public string ClientEmailAddress { get; set; }
        public string ClientPhoneNumber { get; set; }
        public long? DeliveryProviderID { get; set; }
        public DateTime? Date { get; set; }
        public long? DeliverySlotTypeId { get; set; }
    }
}
