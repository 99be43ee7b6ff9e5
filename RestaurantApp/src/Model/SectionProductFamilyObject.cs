using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A product family of a store with its translation, sub-families and products.
    /// </summary>
    public class SectionProductFamilyObject
    {
        public SectionProductFamily productFamily { get; set; }
        public SectionProductFamilyTranslation productFamilyTranslation { get; set; }
        public long StoreID { get; set; }
        public bool IsDailyMenuFamily { get; set; }
        public List<SectionProductGroupProduct> FamilyProductGroup { get; set; }

        /// <summary>
        /// Every product placed in this family.
        /// </summary>
        public List<SectionProductObject> AllProducts { get; set; }

        /// <summary>
        /// The families whose parent is this one, set by SetSubFamilies.
        /// </summary>
        public List<SectionProductFamilyObject> SubFamilies { get; set; } = new List<SectionProductFamilyObject>();

        internal Manager manager { get; set; }

        /// <summary>
        /// The products to show: all of them, or in a family validated by a production table only
        /// those with stock left.
        /// </summary>
        public List<SectionProductObject> Products
        {
            get
            {
                var products = AllProducts ?? new List<SectionProductObject>();
                if (productFamily?.ProdutionTableValidation.HasValue == true)
                {
                    return products.Where(x => x.productStore?.Stock > 0).ToList();
                }
                return products.ToList();
            }
        }

        /// <summary>
        /// Builds the sub-families of this family from familyTree, each with its products and
        /// sub-families; those with nothing to show are left out.
        /// </summary>
        public void SetSubFamilies(IEnumerable<SectionProductFamilyObject> familyTree, IEnumerable<SectionProductObject> products, StoreObject store, bool localStock)
        {
            SubFamilies = new List<SectionProductFamilyObject>();
            foreach (var family in familyTree.Where(x => x.productFamily.ProductFamilyParentID == productFamily.ProductFamilyID).OrderBy(x => x.productFamily.Position))
            {
                family.StoreID = store.store.StoreID;
                family.manager = family.manager ?? manager;
                family.SetSubFamilies(familyTree, products, store, localStock);
                family.AllProducts = products.Where(x => x.product.ProductFamilyID == family.productFamily.ProductFamilyID ||
                                                    x.ProductFamilies?.Any(f => f.ProductFamilyID == family.productFamily.ProductFamilyID) == true)
                                                    .OrderBy(p => p.product.Position).ToList();

                if (family.productFamily.ProdutionTableValidation.HasValue && !localStock)
                    family.UpdateStock(store.store.StoreID, family.productFamily.ProdutionTableValidation.Value);

                if (family.SectionProductFamilyHasProducts() || family.productFamily.ProdutionTableValidation != null)
                    SubFamilies.Add(family);
            }
        }

        /// <summary>
        /// Writes the stock of the production table into this family's products; a product
        /// without a stock row gets none.
        /// </summary>
        public void UpdateStock(long storeID, long productionTableID)
        {
            try
            {
                var stock = Utils.Deserialize<List<SectionProductStore>>(manager.http.getRestResponse($"api/store/GetProductionTableStock?storeId={storeID}&productionTableId={productionTableID}"));
                foreach (var product in AllProducts ?? new List<SectionProductObject>())
                {
                    var productStock = stock?.FirstOrDefault(x => x.ProductID == product.product.ProductID);
                    product.productStore.Stock = productStock?.AvailableStock;
                    product.productStore.StockID = productStock != null ? product.product.ProductID : (long?)null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductFamilyObject->UpdateStock");
            }
        }

        /// <summary>
        /// True when the family or one of its sub-families has a product to show.
        /// </summary>
        public bool SectionProductFamilyHasProducts()
        {
            return Products.Any() || SubFamilies?.Any(x => x.SectionProductFamilyHasProducts()) == true;
        }
    }
}
