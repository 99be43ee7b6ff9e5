namespace RestaurantApp.Model
{
    /// <summary>
    /// A client session: the access token, its expiry (Unix seconds) and the ids it belongs to.
    /// </summary>
    public class UserLogin
    {
        /// <summary>
        /// The result of a registration; a refused one carries the server's ErrorCode as its value.
        /// </summary>
        public enum UserRegisterResult
        {
            OK = 0,
            ERROR = 1
        }

        public string access_token { get; set; }
        public long exp { get; set; }
        public long user_id { get; set; }
        public long client_id { get; set; }
        public string external_card_id { get; set; }
        public int? AppVersion { get; set; }
    }
}
