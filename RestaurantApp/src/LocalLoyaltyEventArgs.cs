using RestaurantApp.Model;
using System;

namespace RestaurantApp
{
    /// <summary>
    /// A request to a local loyalty handler: the card number, PIN or phone it concerns, an amount
    /// or payment method where one applies, and the manager to work with.
    /// </summary>
    public class LocalLoyaltyEventArgs : EventArgs
    {
        public string Value { get; }
        public decimal Total { get; }
        public Manager Manager { get; }
        public PaymentMethodStore PayMethod { get; }

        public LocalLoyaltyEventArgs(Manager manager)
        {
            Manager = manager;
        }

        public LocalLoyaltyEventArgs(string value, Manager manager)
            : this(manager)
        {
            Value = value;
        }

        public LocalLoyaltyEventArgs(Manager manager, PaymentMethodStore payMethod)
            : this(manager)
        {
            PayMethod = payMethod;
        }

        public LocalLoyaltyEventArgs(string value, decimal total, Manager manager)
            : this(value, manager)
        {
            Total = total;
        }
    }
}
