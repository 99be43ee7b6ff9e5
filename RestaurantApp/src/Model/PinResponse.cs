namespace RestaurantApp.Model
{
    /// <summary>
    /// Whether a loyalty card PIN was accepted and whether the card is now blocked.
    /// </summary>
    public class PinResponse
    {
        public bool Response { get; set; }
        public bool Blocked { get; set; }
    }
}
