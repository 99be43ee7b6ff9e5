namespace RestaurantApp.Model
{
    /// <summary>
    /// The product that a product can be upgraded to.
    /// </summary>
    public class SectionProductUpgrade
    {
        public long ProductID { get; set; }
        public long? ProductUpgradeID { get; set; }
    }
}
