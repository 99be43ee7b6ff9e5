namespace RestaurantApp.Model
{
    /// <summary>
    /// An image of a product.
    /// </summary>
    public class SectionProductImage
    {
        public string ProductImagePath { get; set; }
    }
}
