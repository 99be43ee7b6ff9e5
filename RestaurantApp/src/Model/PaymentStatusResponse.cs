namespace RestaurantApp.Model
{
    /// <summary>
    /// The answer to a kiosk payment confirmation: the transaction it belongs to.
    /// </summary>
    public class PaymentStatusResponse
    {
        public long? TransactionId { get; set; }
    }
}
