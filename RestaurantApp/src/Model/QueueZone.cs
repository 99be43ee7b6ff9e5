namespace RestaurantApp.Model
{
    /// <summary>
    /// A waiting-queue zone of a store, where tickets are taken.
    /// </summary>
    public class QueueZone
    {
        public long ZoneID { get; set; }
        public long StoreID { get; set; }
        public string Name { get; set; }
    }
}
