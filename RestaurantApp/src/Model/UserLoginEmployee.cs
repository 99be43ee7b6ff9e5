namespace RestaurantApp.Model
{
    /// <summary>
    /// An employee session.
    /// </summary>
    public class UserLoginEmployee
    {
        public string access_token { get; set; }
    }
}
