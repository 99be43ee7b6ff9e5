/*
 * Holds a numeric status code and a message together as one result.
 */
namespace RestaurantApp
{
    public class RegisterTransactionResponse
    {
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; }
    }
}
