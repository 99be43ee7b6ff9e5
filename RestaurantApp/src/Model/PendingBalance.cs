namespace RestaurantApp.Model
{
    /// <summary>
    /// The balance left on a 360 NFC bracelet.
    /// </summary>
    public class PendingBalance
    {
        /// <summary>
        /// The balance figures of the answer.
        /// </summary>
        public class BalanceData
        {
            public decimal? balance { get; set; }
        }

        public BalanceData data { get; set; }
    }
}
