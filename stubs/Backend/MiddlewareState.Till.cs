// Stand-in for the booking middleware's tables: each seeded table of a store has a number, a name
// and the accumulator token its QR code carries. A table's accumulator holds the orders sent to it
// that are not yet paid; its details and bill are computed from them. Bill requests are kept.
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    public partial class MiddlewareState
    {
        /// <summary>
        /// StoreID, TableNumber, TableName and AccumulatorToken of each table.
        /// </summary>
        public List<JObject> Tables { get; set; } = new List<JObject>();
        /// <summary>
        /// Accumulator tokens of the tables whose bill was asked for, in the order asked.
        /// </summary>
        public List<string> BillRequests { get; set; } = new List<string>();

        /// <summary>
        /// The table of the store (any store when null) with the given accumulator token.
        /// </summary>
        public JObject Table(string accumulatorToken, long? storeId = null)
        {
            return Tables.FirstOrDefault(t => (string)t["AccumulatorToken"] == accumulatorToken && (storeId == null || (long)t["StoreID"] == storeId));
        }

        /// <summary>
        /// What the table's accumulator holds: its unpaid orders, their total, the process they
        /// belong to (the client's AccumulatorDetails) and whether the bill was asked for.
        /// </summary>
        public object AccumulatorDetails(JObject table)
        {
            string token = (string)table["AccumulatorToken"];
            var orders = Orders.Where(o => o.AccumulatorToken == token && o.StatusID != Paid).ToList();
            return new
            {
                StoreID = (long)table["StoreID"],
                TableNumber = (int)table["TableNumber"],
                TableName = (string)table["TableName"],
                AccumulatorToken = token,
                SymeLioProcessID = orders.FirstOrDefault()?.ProcessID,
                Total = orders.Sum(o => o.Total),
                BillRequested = BillRequests.Contains(token),
                Orders = orders.Select(Transaction)
            };
        }
    }
}
