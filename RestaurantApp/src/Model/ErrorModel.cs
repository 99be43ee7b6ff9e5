namespace RestaurantApp.Model
{
    /// <summary>
    /// A status answer of the booking middleware, with the client fields it stored.
    /// </summary>
    public class ErrorModel
    {
        public int StatusCode { get; set; }
        public ErrorObject ErrorObject { get; set; }
    }

    /// <summary>
    /// The client fields an ErrorModel carries back.
    /// </summary>
    public class ErrorObject
    {
        public string ExternalCardID { get; set; }
        public int? AppVersion { get; set; }
    }
}
