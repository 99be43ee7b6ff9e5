namespace WinRestBooking
{
    using RestaurantApp;

    /// <summary>
    /// Manager of the booking middleware whose loyalty client is the loyalty API of the given
    /// store, company and app token.
    /// </summary>
    public class WinRestBookingManager : Manager
    {
        public WinRestBookingManager(string apiKey, string apiSecret, string apiUrl, int loyaltyStoreExternalId, int loyaltyCodEmpresa, string loyaltyTokenApp)
            : base(apiKey, apiSecret, apiUrl)
        {
            LoyaltyManager = new Loyalty(loyaltyStoreExternalId, loyaltyTokenApp, loyaltyCodEmpresa, this);
        }
    }
}
