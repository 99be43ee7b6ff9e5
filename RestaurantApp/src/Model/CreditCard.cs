using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A card saved on the device for a payment provider (BankEntity), kept until ExpireDate.
    /// </summary>
    public class CreditCard
    {
        public long StoreId { get; set; }
        public string Description { get; set; }
        public string CustomerId { get; set; }
        public string SourceId { get; set; }
        public DateTime ExpireDate { get; set; }
        public string BankEntity { get; set; }
    }
}
