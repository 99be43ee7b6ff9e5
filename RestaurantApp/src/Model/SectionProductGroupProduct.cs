namespace RestaurantApp.Model
{
    /// <summary>
    /// A product placed in a product group.
    /// </summary>
    public class SectionProductGroupProduct
    {
        public long ProductGroupID { get; set; }
        public long ProductID { get; set; }
    }
}
