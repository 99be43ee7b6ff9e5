/*
 * Holds a product's allergen entry as a display name and image.
 */
using Logging;

namespace RestaurantApp.Model
{
    public class SectionProductAllergenProduct
    {
        public long ProductID { get; set; }
        public string Image { get; set; }
        public string Name { get; set; }
    }
}
