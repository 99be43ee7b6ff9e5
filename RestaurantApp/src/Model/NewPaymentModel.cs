namespace RestaurantApp.Model
{
    /// <summary>
    /// The body of a request to cancel a payment.
    /// </summary>
    public class NewPaymentModel
    {
        public long StoreId { get; set; }
        public int PaymentCode { get; set; }
        public string InvoiceReference { get; set; }
        public string ClientReference { get; set; }
        public decimal Total { get; set; }
    }
}
