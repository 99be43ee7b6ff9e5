namespace RestaurantApp.Model
{
    /// <summary>
    /// The daily stock left of a product in a store.
    /// </summary>
    public class SectionProductDailyStock
    {
        public long ProductID { get; set; }
        public decimal Stock { get; set; }
    }
}
