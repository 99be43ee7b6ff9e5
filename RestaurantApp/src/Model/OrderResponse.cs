namespace RestaurantApp.Model
{
    /// <summary>
    /// The server's answer to an order or payment, with the result the client gives it.
    /// </summary>
    public class OrderResponse
    {
        public string Callback { get; set; }
        public long TransactionID { get; set; }
        public long TransactionPaymentID { get; set; }
        public string ShortTransactionID { get; set; }
        public string ExternalAccumulator { get; set; }
        public string Token { get; set; }
        public string LoyaltyToken { get; set; }
        public long? WinRestProcessID { get; set; }
        public Cart.ValidationResult Result { get; set; }
    }
}
