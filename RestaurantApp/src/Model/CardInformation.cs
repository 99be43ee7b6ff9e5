using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A loyalty card read for a cart: its number and token, tax number, vouchers and prizes.
    /// </summary>
    public class CardInformation
    {
        /// <summary>
        /// A voucher on the card that can be rebated.
        /// </summary>
        public class Voucher
        {
            public string ID { get; set; }
        }

        public string CardNumber { get; set; }
        public string CardNumberOriginal { get; set; }
        public string Token { get; set; }
        public string ExtraInfo { get; set; }
        public string TaxNumber { get; set; }
        public List<Voucher> Vouchers { get; set; }
        public List<Prize> Prizes { get; set; }
    }

    /// <summary>
    /// A prize on a loyalty card that can be rebated.
    /// </summary>
    public class Prize
    {
        public long Id { get; set; }
    }
}
