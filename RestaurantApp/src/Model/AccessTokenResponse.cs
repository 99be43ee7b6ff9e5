namespace RestaurantApp.Model
{
    /// <summary>
    /// An access token issued for a kiosk access code.
    /// </summary>
    public class AccessTokenResponse
    {
        public string AccessToken { get; set; }
    }
}
