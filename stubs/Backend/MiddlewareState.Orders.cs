// Stand-in for the booking middleware's orders, payments and transactions: each order posted by a
// cart is kept with its lines priced from the catalogue (or at the values the app sends for a store
// without POS integration), its total and its payments. The payment providers are billing services:
// every payment is kept unpaid (pending) and only a test's own call (MarkPaid, MarkRejected) settles
// it; a cancel request cancels it. Guest clients of a store and MB WAY tokens are kept here too.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    public partial class MiddlewareState
    {
        /// <summary>
        /// Transaction states: sent to be paid at the till, waiting for a payment, paid, cancelled.
        /// </summary>
        public const short Ordered = 1, AwaitingPayment = 2, Paid = 3, Cancelled = 4;

        /// <summary>
        /// ErrorCode values of refused orders and payments, as the cart maps them.
        /// </summary>
        public const int InvalidQRCode = 241, ProductNotAvailable = 244, TransactionAlreadyPaid = 210;

        public class OrderLine
        {
            public long ID { get; set; }
            public long ProductId { get; set; }
            public long? ParentID { get; set; }
            public decimal Quantity { get; set; }
            public decimal Value { get; set; }
            public string Observations { get; set; }
            public JArray Ingredients { get; set; }
        }

        public class Order
        {
            public long TransactionId { get; set; }
            public string ShortTransactionId { get; set; }
            public long StoreID { get; set; }
            public long? ClientID { get; set; }
            public string LocalAppId { get; set; }
            public int DeliveryType { get; set; }
            public DateTime Date { get; set; }
            public DateTime Transaction_Date { get; set; }
            public short StatusID { get; set; }
            public string AccumulatorToken { get; set; }
            public long? ProcessID { get; set; }
            public decimal Discount { get; set; }
            public string LoyaltyToken { get; set; }
            public decimal DiscountLoyalty { get; set; }
            public decimal Total { get; set; }
            public List<OrderLine> Products { get; set; } = new List<OrderLine>();
        }

        public class Payment
        {
            public long TransactionPaymentId { get; set; }
            public long TransactionId { get; set; }
            public int PaymentCode { get; set; }
            public string Token { get; set; }
            /// <summary>
            /// The provider's reference: the card kept ("CustomerId&amp;SourceId") when the token asks
            /// to save it, else a number of its own.
            /// </summary>
            public string Identifier { get; set; }
            public decimal Amount { get; set; }
            /// <summary>
            /// PENDING, PAID, REJECTED or CANCELED.
            /// </summary>
            public string Status { get; set; } = "PENDING";
            /// <summary>
            /// The card token the provider gives back once paid.
            /// </summary>
            public string CardToken { get; set; }
            public List<long> Confirmations { get; set; } = new List<long>();
            public string NotificationPhone { get; set; }
        }

        public class MBWayToken
        {
            public string Token { get; set; }
            public long StoreID { get; set; }
            public string Phone { get; set; }
            public decimal Total { get; set; }
            public decimal NewTotal { get; set; }
        }

        /// <summary>
        /// Per store: PayPalUrl, and the MB WAY promotion (MBWayDiscountPercentage, MBWayDescription).
        /// </summary>
        public List<JObject> PaymentSettings { get; set; } = new List<JObject>();
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<Payment> Payments { get; set; } = new List<Payment>();
        public List<JObject> GuestClients { get; set; } = new List<JObject>();
        public List<MBWayToken> MBWayTokens { get; set; } = new List<MBWayToken>();

        /// <summary>
        /// The provider settles a payment as paid, giving back a card token when it keeps the card.
        /// </summary>
        public void MarkPaid(long transactionPaymentId, string cardToken = null)
        {
            lock (this)
            {
                var payment = Payments.Single(p => p.TransactionPaymentId == transactionPaymentId);
                payment.Status = "PAID";
                payment.CardToken = cardToken;
                var order = Orders.Single(o => o.TransactionId == payment.TransactionId);
                order.StatusID = Paid;
                foreach (var other in Orders.Where(o => o.AccumulatorToken != null && o.AccumulatorToken == order.AccumulatorToken))
                    other.StatusID = Paid;
            }
        }

        /// <summary>
        /// The provider refuses a payment.
        /// </summary>
        public void MarkRejected(long transactionPaymentId)
        {
            lock (this)
            {
                Payments.Single(p => p.TransactionPaymentId == transactionPaymentId).Status = "REJECTED";
            }
        }

        /// <summary>
        /// The value of an order line: the one the app sends, else the catalogue price plus the
        /// extras chosen, times the quantity.
        /// </summary>
        private decimal LineValue(long storeId, JObject line)
        {
            if (line["Value"] != null)
                return (decimal)line["Value"];
            long productId = (long)line["ProductId"];
            decimal unit = (decimal?)OfStore(Products, storeId).First(p => ProductId(p) == productId)["Price"] ?? 0;
            foreach (var ingredient in line["Ingredients"] ?? new JArray())
            {
                var row = OfStore(Ingredients, storeId).FirstOrDefault(i => ProductId(i) == productId && (long)i["ProductIngredientID"] == (long)ingredient["ProductId"]);
                if (row != null && (int)row["Type"] == 2)
                    unit += ((decimal?)OfStore(Products, storeId).FirstOrDefault(p => ProductId(p) == (long)ingredient["ProductId"])?["Price"] ?? 0) * (decimal)ingredient["Quantity"];
            }
            return unit * (decimal)line["Quantity"];
        }

        /// <summary>
        /// An order from the cart's JSON, priced; the ErrorCode of its refusal otherwise (a product
        /// the store does not sell or has not enough stock of, or no lines; a table token that is
        /// not of the store).
        /// </summary>
        public Order Price(JObject body, long? clientId, out int error)
        {
            error = 0;
            long storeId = (long)body["StoreId"];
            if (body["AccumulatorToken"] != null && Table((string)body["AccumulatorToken"], storeId) == null)
            {
                error = InvalidQRCode;
                return null;
            }
            var lines = (body["Products"] as JArray ?? new JArray()).Cast<JObject>().ToList();
            var sold = OfStore(Products, storeId).Select(ProductId).ToList();
            if (lines.Count == 0 || lines.Any(l => !sold.Contains((long)l["ProductId"])) ||
                lines.GroupBy(l => (long)l["ProductId"]).Any(g => OfStore(Stock, storeId).Any(s => ProductId(s) == g.Key && (decimal)s["Stock"] < g.Sum(l => (decimal)l["Quantity"]))))
            {
                error = ProductNotAvailable;
                return null;
            }
            var order = new Order()
            {
                StoreID = storeId,
                ClientID = (long?)body["ClientID"] ?? clientId,
                LocalAppId = (string)body["LocalAppId"],
                DeliveryType = (int)body["DeliveryType"],
                Date = (DateTime?)body["Date"] ?? DateTime.Now,
                Transaction_Date = DateTime.Now,
                AccumulatorToken = (string)body["AccumulatorToken"],
                Products = lines.Select(l => new OrderLine()
                {
                    ID = (long)l["ID"],
                    ProductId = (long)l["ProductId"],
                    ParentID = (long?)l["ParentID"],
                    Quantity = (decimal)l["Quantity"],
                    Value = LineValue(storeId, l),
                    Observations = (string)l["Observations"],
                    Ingredients = l["Ingredients"] as JArray
                }).ToList()
            };
            decimal gross = order.Products.Sum(l => l.Value);
            order.Discount = Math.Round(gross * ((decimal?)body["GlobalDiscountPercentage"] ?? 0) / 100, 2);
            order.Total = gross - order.Discount;
            return order;
        }

        /// <summary>
        /// Keeps a priced order: it gets the next transaction id and a short id counting the store's
        /// orders of the day, and the sold units leave the store's stock. An order to a table
        /// accumulator joins the process of that table.
        /// </summary>
        public Order Keep(Order order, short status)
        {
            order.TransactionId = Orders.Select(o => o.TransactionId).DefaultIfEmpty(700000).Max() + 1;
            order.ShortTransactionId = (Orders.Count(o => o.StoreID == order.StoreID && o.Transaction_Date.Date == DateTime.Today) + 1).ToString("000");
            order.StatusID = status;
            if (order.AccumulatorToken != null)
                order.ProcessID = Orders.FirstOrDefault(o => o.AccumulatorToken == order.AccumulatorToken && o.StatusID != Paid)?.ProcessID ?? order.TransactionId;
            foreach (var line in order.Products)
            {
                var stock = OfStore(Stock, order.StoreID).FirstOrDefault(s => ProductId(s) == line.ProductId);
                if (stock != null)
                    stock["Stock"] = (decimal)stock["Stock"] - line.Quantity;
            }
            Orders.Add(order);
            return order;
        }

        /// <summary>
        /// A new pending payment of the amount still due on the order (or on every unpaid order of
        /// its table accumulator).
        /// </summary>
        public Payment Pay(Order order, int paymentCode, string token)
        {
            var orders = order.AccumulatorToken == null ? new List<Order>() { order } : Orders.Where(o => o.AccumulatorToken == order.AccumulatorToken && o.StatusID != Paid).ToList();
            var payment = new Payment()
            {
                TransactionPaymentId = Payments.Select(p => p.TransactionPaymentId).DefaultIfEmpty(900000).Max() + 1,
                TransactionId = order.TransactionId,
                PaymentCode = paymentCode,
                Token = token,
                Amount = orders.Sum(o => o.Total)
            };
            payment.Identifier = token != null && token.EndsWith("&SaveCard") ? token.Substring(0, token.Length - "&SaveCard".Length) : payment.TransactionPaymentId.ToString("D9");
            foreach (var o in orders)
                o.StatusID = AwaitingPayment;
            Payments.Add(payment);
            return payment;
        }

        /// <summary>
        /// The answer to an order or payment (what the client's ParseOrderResponse reads).
        /// </summary>
        public object OrderAnswer(Order order, Payment payment)
        {
            return new
            {
                order.TransactionId,
                order.ShortTransactionId,
                TransactionPaymentId = payment?.TransactionPaymentId ?? 0,
                Callback = payment == null ? null : $"payment/{payment.Identifier}",
                Token = payment?.Identifier,
                ExternalAccumulator = order.AccumulatorToken,
                order.LoyaltyToken,
                WinRestProcessID = order.ProcessID
            };
        }

        /// <summary>
        /// A payment's state as the confirmation poll reads it.
        /// </summary>
        public object PaymentAnswer(Payment payment)
        {
            return new
            {
                Paid = payment.Status == "PAID",
                LatestResultCode = payment.Status,
                Orders.Single(o => o.TransactionId == payment.TransactionId).ShortTransactionId,
                Token = payment.Status == "PAID" ? payment.CardToken : null
            };
        }

        /// <summary>
        /// A transaction as the client's Transaction, with its lines.
        /// </summary>
        public object Transaction(Order order)
        {
            return new { order.TransactionId, order.ShortTransactionId, order.StoreID, order.Transaction_Date, order.StatusID, order.Total, order.Discount, order.DiscountLoyalty, order.LocalAppId, order.Products };
        }
    }
}
