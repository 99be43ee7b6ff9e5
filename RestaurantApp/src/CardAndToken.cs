/*
 * Pairs a card code with an access token in one object.
 */
namespace RestaurantApp
{
    public class CardAndToken
    {
        public string CodCard { get; set; }
        public string AccessToken { get; set; }
    }
}
