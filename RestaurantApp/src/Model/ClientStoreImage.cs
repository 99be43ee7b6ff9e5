namespace RestaurantApp.Model
{
    /// <summary>
    /// An image the client submitted for a store.
    /// </summary>
    public class ClientStoreImage
    {
        public long StoreID { get; set; }
        public string ImagePath { get; set; }
    }
}
