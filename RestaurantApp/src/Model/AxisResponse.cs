namespace RestaurantApp.Model
{
    /// <summary>
    /// The current occupancy reported for a store.
    /// </summary>
    public class AxisResponse
    {
        public long StoreID { get; set; }
    }
}
