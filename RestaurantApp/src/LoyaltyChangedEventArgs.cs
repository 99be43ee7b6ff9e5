using System;

namespace RestaurantApp
{
    /// <summary>
    /// The loyalty card now on the cart (null when removed).
    /// </summary>
    public class LoyaltyChangedEventArgs : EventArgs
    {
        public string LoyaltyCard { get; }

        public LoyaltyChangedEventArgs(string loyaltyCard)
        {
            LoyaltyCard = loyaltyCard;
        }
    }
}
