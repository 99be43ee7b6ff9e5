namespace RestaurantApp.Model
{
    /// <summary>
    /// The outcome of a payment made on the device.
    /// </summary>
    public class MobilePayment
    {
        public enum PaymentStatusEnum
        {
            NotOK,
            OK
        }

        public PaymentStatusEnum PaymentStatus { get; set; }
    }
}
