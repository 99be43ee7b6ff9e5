namespace RestaurantApp.Model
{
    /// <summary>
    /// An MB Way payment token with the total after any promotion and its description.
    /// </summary>
    public class MBWayToken
    {
        public string Token { get; set; }
        public decimal NewTotal { get; set; }
        public string Description { get; set; }
    }
}
