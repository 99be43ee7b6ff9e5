namespace RestaurantApp.Model
{
    /// <summary>
    /// A product template in use; AllowSuggestive lets its products be suggested.
    /// </summary>
    public class ProductTemplate
    {
        public long ProductTemplateID { get; set; }
        public bool AllowSuggestive { get; set; }
    }
}
