using System.Collections.Generic;

namespace RestaurantApp.Model
{
    /// <summary>
    /// The answer of GetProducts: a store's products with its families, groups, exclusions, characteristics, upgrades and ingredients.
    /// </summary>
    public class ProductsResult
    {
        public List<SectionProductObject> Products { get; set; }
        public List<SectionProductFamilyObject> ProductFamilies { get; set; }
        public ProductGroups ProductGroups { get; set; }
        public List<SectionProductDeliveryExclusion> ProductExclusionsDelivery { get; set; }
        public List<SectionProductDaily> ProductExclusionsDay { get; set; }
        public List<SectionProductCharacteristic> ProductCharacteristics { get; set; }
        public List<SectionProductUpgrade> ProductUpgrades { get; set; }
        public List<SectionProductIngredient> ProductIngredients { get; set; }
    }
}
