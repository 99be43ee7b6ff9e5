namespace RestaurantApp.Model
{
    /// <summary>
    /// The client fields the app reports back: a changed loyalty card and the app version.
    /// </summary>
    public class UpdateUserModel
    {
        public string ExternalCardID { get; set; }
        public int? AppVersion { get; set; }
    }
}
