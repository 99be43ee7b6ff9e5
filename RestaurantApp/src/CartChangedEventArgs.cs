using System;

namespace RestaurantApp
{
    /// <summary>
    /// What changed in a cart and, for a line change, the line.
    /// </summary>
    public class CartChangedEventArgs : EventArgs
    {
        public enum ChangeTypes
        {
            Added,
            Modified,
            Removed,
            Clean
        }

        public ChangeTypes ChangeType { get; }
        public CartItem Item { get; }

        public CartChangedEventArgs(ChangeTypes changeType, CartItem item)
        {
            ChangeType = changeType;
            Item = item;
        }

        public CartChangedEventArgs(ChangeTypes changeType)
            : this(changeType, null)
        {
        }
    }
}
