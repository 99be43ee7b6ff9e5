using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// The body of a payment of a table's or accumulator's order.
    /// </summary>
    public class NewTransactionPayModel
    {
        /// <summary>
        /// Delivery types, numbered as Cart.DeliveryTypeEnum.
        /// </summary>
        public enum DeliveryOption
        {
            TakeAway = (int)Cart.DeliveryTypeEnum.TakeAway
        }

        public string AccumulatorToken { get; set; }
        public string DeviceUID { get; set; }
        public long StoreId { get; set; }
        public bool IsClientUser { get; set; }
        public int DeliveryType { get; set; }
        public DateTime Date { get; set; }
        public int PaymentCode { get; set; }
        public string InvoiceTaxNumber { get; set; }
        public string InvoiceName { get; set; }
        public string InvoiceAddress { get; set; }
        public string Token { get; set; }
        public int? WinrestAccumulator { get; set; }
    }
}
