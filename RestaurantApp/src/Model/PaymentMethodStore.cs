namespace RestaurantApp.Model
{
    /// <summary>
    /// A payment method offered by a store: its payment code, provider and minimum purchase.
    /// </summary>
    public class PaymentMethodStore
    {
        /// <summary>
        /// Payment codes (MethodTypeId) that need the card flow.
        /// </summary>
        public enum PayMethodEnum
        {
            CreditCard = 1,
            StripeCard = 2
        }

        /// <summary>
        /// The provider variant of a method; Undefined (0) when none is chosen.
        /// </summary>
        public enum PayMethodType
        {
            Undefined = 0,
            MBWAY_DPG = 1
        }

        public long StoreId { get; set; }
        public int MethodTypeId { get; set; }
        public PayMethodType MethodType { get; set; }
        public string ExternalAPI { get; set; }
        public string ExternalAPIKey { get; set; }
        public decimal? MinimumValueForPurchases { get; set; }
    }
}
