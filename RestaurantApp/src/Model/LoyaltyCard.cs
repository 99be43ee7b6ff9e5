namespace RestaurantApp.Model
{
    /// <summary>
    /// A loyalty card saved for the client.
    /// </summary>
    public class LoyaltyCard
    {
        public long ID { get; set; }
    }
}
