namespace RestaurantApp.Model
{
    /// <summary>
    /// A client created for a store by a guest order, with the address registered for it.
    /// </summary>
    public class StoreClient
    {
        public long? ClientID { get; set; }
        public long EntityID { get; set; }
        public long? AddressID { get; set; }
    }
}
