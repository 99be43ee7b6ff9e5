namespace RestaurantApp.Model
{
    /// <summary>
    /// A product's stock in a store; StockID is set when the product is its own stock item.
    /// </summary>
    public class SectionProductStore
    {
        public long ProductID { get; set; }
        public long StoreID { get; set; }
        public decimal? Stock { get; set; }
        public long? StockID { get; set; }
        public decimal? AvailableStock { get; set; }
    }
}
