namespace RestaurantApp.Model
{
    /// <summary>
    /// An external service configured for a store.
    /// </summary>
    public class APIExternal
    {
        public long StoreID { get; set; }
        public string Name { get; set; }
    }
}
