namespace RestaurantApp.Model
{
    /// <summary>
    /// A product that is not sold with a delivery type.
    /// </summary>
    public class SectionProductDeliveryExclusion
    {
        public int DeliveryTypeID { get; set; }
        public long ProductID { get; set; }
    }
}
