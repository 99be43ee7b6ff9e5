using System;

namespace RestaurantApp
{
    /// <summary>
    /// Marks a Cart property that belongs to the saved order, with its position in it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OrderSaveAttribute : Attribute
    {
        public int Order { get; }

        public OrderSaveAttribute(int order)
        {
            Order = order;
        }
    }
}
