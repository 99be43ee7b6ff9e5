namespace RestaurantApp.Model
{
    /// <summary>
    /// A period of the day in which a resource can be booked, with the price of a resource type
    /// for it; Selected marks the period chosen.
    /// </summary>
    public class ResourcePeriod
    {
        public long ResourcePeriodID { get; set; }
        public long CompanyID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string StartingTime { get; set; }
        public string EndingTime { get; set; }
        public decimal? Price { get; set; }
        public bool Selected { get; set; }
    }
}
