using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// The transaction history of a 360 NFC bracelet, in blocks.
    /// </summary>
    public class TransactionHistory
    {
        public List<Data360> data { get; set; }
    }

    /// <summary>
    /// A block of a 360 bracelet's transaction history.
    /// </summary>
    public class Data360
    {
        public List<Transactions360> transactions { get; set; }
    }

    /// <summary>
    /// A transaction of a 360 bracelet.
    /// </summary>
    public class Transactions360
    {
    }
}
