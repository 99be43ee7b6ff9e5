using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// Tells whether a product has stock after a change of quantity.
    /// </summary>
    public class StockChangedArgs : EventArgs
    {
        public bool HasStock { get; }

        public StockChangedArgs(bool hasStock)
        {
            HasStock = hasStock;
        }
    }
}
