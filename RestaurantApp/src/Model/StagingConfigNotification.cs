namespace RestaurantApp.Model
{
    /// <summary>
    /// A configuration notice published to the app.
    /// </summary>
    public class StagingConfigNotification
    {
        public string Message { get; set; }
    }
}
