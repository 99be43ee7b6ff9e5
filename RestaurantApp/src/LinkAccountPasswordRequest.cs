/*
 * Carries a card number and a password together in one request.
 */
namespace RestaurantApp
{
    public class LinkAccountPasswordRequest
    {
        public string CardNumber { get; set; }
        public string Password { get; set; }
    }
}
