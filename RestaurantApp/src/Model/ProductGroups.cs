using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A store's product groups and the products placed in them.
    /// </summary>
    public class ProductGroups
    {
        public List<SectionProductGroup> sectionProductGroups { get; set; }
        public List<SectionProductGroupProduct> sectionProductGroupProducts { get; set; }
    }
}
