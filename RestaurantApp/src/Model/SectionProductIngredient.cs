using Newtonsoft.Json;
using System;

namespace RestaurantApp.Model
{
    /// <summary>
    /// An ingredient of a product that can be left out or added as an extra, with the quantity chosen in a cart line.
    /// </summary>
    public class SectionProductIngredient
    {
        public enum TypeEnum
        {
            Without = 1,
            Extra = 2
        }

        public event EventHandler CartItemIngredientChanged;

        public int Id { get; set; }
        public long ProductID { get; set; }
        public long ProductIngredientID { get; set; }
        public SectionProductObject Ingredient { get; set; }
        public int? MaxQuantity { get; set; }
        public int Type { get; set; }
        public string GroupTag { get; set; }

        public TypeEnum IngredientType => (TypeEnum)Type;

        /// <summary>
        /// The chosen quantity, written without raising CartItemIngredientChanged.
        /// </summary>
        public int quantity;

        /// <summary>
        /// The chosen quantity; a change raises CartItemIngredientChanged.
        /// </summary>
        [JsonIgnore]
        public int Quantity
        {
            get { return quantity; }
            set
            {
                if (quantity == value)
                    return;
                quantity = value;
                CartItemIngredientChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
