namespace RestaurantApp.Model
{
    /// <summary>
    /// The name and description of a product family in one language.
    /// </summary>
    public class SectionProductFamilyTranslation
    {
        public long ProductFamilyID { get; set; }
        public int LanguageID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public SectionProductFamilyTranslation()
        {
        }

        public SectionProductFamilyTranslation(string name)
        {
            Name = name;
            Description = name;
        }
    }
}
