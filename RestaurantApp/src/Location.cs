namespace RestaurantApp.GoogleMapPlaceAPI
{
    /// <summary>
    /// A geographic position in decimal degrees.
    /// </summary>
    public class Location
    {
        public double lat { get; set; }
        public double lng { get; set; }
    }
}
