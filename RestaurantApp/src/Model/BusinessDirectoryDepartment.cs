namespace RestaurantApp.Model
{
    /// <summary>
    /// A department of a business directory entry.
    /// </summary>
    public class BusinessDirectoryDepartment
    {
        public long BusinessDirectoryId { get; set; }
        public string Name { get; set; }
    }
}
