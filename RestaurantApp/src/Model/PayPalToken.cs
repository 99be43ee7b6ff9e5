namespace RestaurantApp.Model
{
    /// <summary>
    /// A PayPal token saved on the device for a store.
    /// </summary>
    public class PayPalToken
    {
        public long? StoreID { get; set; }
        public string Token { get; set; }
    }
}
