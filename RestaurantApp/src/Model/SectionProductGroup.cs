namespace RestaurantApp.Model
{
    /// <summary>
    /// A product group, shown as a family of its own.
    /// </summary>
    public class SectionProductGroup
    {
        public long ProductGroupID { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
    }
}
