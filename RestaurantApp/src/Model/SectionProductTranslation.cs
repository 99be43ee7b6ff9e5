namespace RestaurantApp.Model
{
    /// <summary>
    /// A product's name in the requested language.
    /// </summary>
    public class SectionProductTranslation
    {
        public string Name { get; set; }
    }
}
