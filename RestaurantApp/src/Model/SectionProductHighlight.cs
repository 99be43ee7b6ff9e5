namespace RestaurantApp.Model
{
    /// <summary>
    /// A product highlighted in a store.
    /// </summary>
    public class SectionProductHighlight
    {
        public long StoreID { get; set; }
        public long ProductID { get; set; }
    }
}
