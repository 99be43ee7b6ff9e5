namespace RestaurantApp.Model
{
    /// <summary>
    /// An entry of the business directory.
    /// </summary>
    public class BusinessDirectory
    {
        public long BusinessDirectoryId { get; set; }
        public string Name { get; set; }
    }
}
