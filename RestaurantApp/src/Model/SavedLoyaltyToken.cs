namespace RestaurantApp.Model
{
    /// <summary>
    /// A loyalty session kept on the device so that it can be aborted later.
    /// </summary>
    public class SavedLoyaltyToken
    {
        public long StoreID { get; set; }
        public string LocalAppID { get; set; }
        public string LoyaltyCard { get; set; }
        public string LoyaltyToken { get; set; }
    }
}
