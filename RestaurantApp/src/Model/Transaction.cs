using System;
using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A past order of the client: its store, date and products.
    /// </summary>
    public class Transaction
    {
        public long StoreID { get; set; }
        public DateTime Transaction_Date { get; set; }
        public List<TransactionProduct> Products { get; set; }
    }

    /// <summary>
    /// A product and its quantity in a past order.
    /// </summary>
    public class TransactionProduct
    {
        public long ProductId { get; set; }
        public decimal Quantity { get; set; }
    }
}
