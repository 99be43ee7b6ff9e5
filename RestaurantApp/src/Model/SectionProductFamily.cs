namespace RestaurantApp.Model
{
    /// <summary>
    /// A product family; ProductFamilyParentID makes it a sub-family, ProdutionTableValidation names the production table that limits its stock.
    /// </summary>
    public class SectionProductFamily
    {
        public long ProductFamilyID { get; set; }
        public long? ProductFamilyParentID { get; set; }
        public long? ProdutionTableValidation { get; set; }
        public int Position { get; set; }
        public bool ProductsHasImages { get; set; }
        public string Image { get; set; }
    }
}
