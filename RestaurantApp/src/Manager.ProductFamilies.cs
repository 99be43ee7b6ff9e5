/*
 * Builds a store's menu as a list of top-level product families. GetProductFamilies fetches the
 * cached products, applies delivery-type exclusions and, when asked, the online stock. It then
 * keeps only products without a parent and has GetProductAndFamiliesTree assemble the tree, which
 * it sorts by Position. The tree holds the root families with their subfamilies and products, plus
 * synthetic families for daily menus and for product groups. State is shared through the per-store
 * caches _PRODUCT_ALL_FAMILY_ and _PRODUCT_GROUPS, which both public builders read only after
 * calling GetProducts.
 */
using Logging;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RestaurantApp
{
    public partial class Manager
    {
        #region PRODUCT GROUPS PUBLIC METHODS
        /// <summary>
        /// A product joins a root family when it belongs to that family directly or lists the
        /// family among its ProductFamilies. Its subfamilies are filled by SetSubFamilies from the
        /// same inputs.
        /// </summary>
        private List<SectionProductFamilyObject> GetProductAndFamiliesTree(IEnumerable<SectionProductFamilyObject> familyTree,
                                                                      IEnumerable<SectionProductObject> products,
                                                                      StoreObject store,
                                                                      bool localStock)
        {
            List<SectionProductFamilyObject> productTree = new List<SectionProductFamilyObject>();

            // Only families with no parent id become top-level entries; the others are reached
            // through SetSubFamilies.
            foreach (var family in familyTree.Where(x => !x.productFamily.ProductFamilyParentID.HasValue).ToList())
            {
                family.StoreID = store.store.StoreID;
                family.SetSubFamilies(familyTree, products, store, localStock);
                family.AllProducts = products.Where(x => x.product.ProductFamilyID == family.productFamily.ProductFamilyID ||
                                               x.ProductFamilies?.Any(productFamily => productFamily.ProductFamilyID == family.productFamily.ProductFamilyID) == true)
                                               .OrderBy(p => p.product.Position).ToList();

                // Stock is refreshed here only without local stock, because the local-stock path
                // in GetProductFamilies has already written stock onto the products.
                if (family.productFamily.ProdutionTableValidation.HasValue && !localStock)
                    family.UpdateStock(store.store.StoreID, family.productFamily.ProdutionTableValidation.Value);

                // A family with no products is still kept when it has a production-table
                // validation.
                if (family.SectionProductFamilyHasProducts() || family.productFamily.ProdutionTableValidation != null) productTree.Add(family);
            }

            if (store.store.HasDailyMenus)
            {
                if (products.Any(x => x.IsDailyMenu))
                {
                    bool existsDailyMenuFamily = true;
                    // The daily-menu family is reused from the cache so repeated calls don't
                    // create duplicates. A cached one has no parent id, so the root loop above has
                    // already met it; only a new one is added to the cache and the tree below.
                    SectionProductFamilyObject dailyMenuFamily = _PRODUCT_ALL_FAMILY_[store.store.StoreID].FirstOrDefault(x => x.productFamily.ProductFamilyID == 99999999);
                    if (dailyMenuFamily == null)
                    {
                        // Position -10000 places this family ahead of any family with a higher
                        // Position once the result is sorted.
                        dailyMenuFamily = new SectionProductFamilyObject()
                        {
                            productFamily = new SectionProductFamily() { ProductFamilyID = 99999999, Position = -10000, ProductsHasImages = true },
                            productFamilyTranslation = new SectionProductFamilyTranslation("Pratos do dia"),
                            StoreID = store.store.StoreID,
                            IsDailyMenuFamily = true,
                            manager = this
                        };
                        existsDailyMenuFamily = false;
                    }
                    dailyMenuFamily.AllProducts = products.Where(x => x.IsDailyMenu).OrderBy(x => x.DailyMenuDailyStartTime).ToList();

                    // Each daily product is moved into the synthetic family and numbered in
                    // start-time order. For example, dishes starting at 12:00, 12:30 and 19:00 get
                    // positions 1, 2 and 3.
                    var position = 1;
                    foreach (var prod in dailyMenuFamily.AllProducts)
                    {
                        prod.product.ProductFamilyID = 99999999;
                        prod.product.Position = position;
                        // A product with a ProductBase takes the store data of that base product.
                        if (prod.product.ProductBase.HasValue)
                            prod.productStore = GetProduct(store, prod.product.ProductBase.Value).productStore;
                        position++;
                    }

                    if (!existsDailyMenuFamily)
                    {
                        _PRODUCT_ALL_FAMILY_[store.store.StoreID].Add(dailyMenuFamily);
                        productTree.Add(dailyMenuFamily);
                    }
                }
            }

            var productGroup = _PRODUCT_GROUPS[store.store.StoreID];
            if (productGroup != null && productGroup.sectionProductGroups?.Any() == true)
            {
                // Group families are built unless the cache already holds a family with the first
                // group id.
                if (!_PRODUCT_ALL_FAMILY_[store.store.StoreID].Any(x => x.productFamily.ProductFamilyID == 999999999))
                {

                    List<SectionProductGroupProduct> groupProducts = null;
                    // Each group gets a descending id and Position: the first gets 999999999 at
                    // -20000, the next 999999998 at -20001. After the ascending sort, later groups
                    // therefore come first and all groups come before the daily-menu family.
                    long productFamilyID = 999999999;
                    var position = -20000;
                    foreach (var item in productGroup.sectionProductGroups)
                    {
                        groupProducts = productGroup.sectionProductGroupProducts.Where(x => x.ProductGroupID == item.ProductGroupID).ToList();

                        // A group with no product rows is skipped without using up an id or a
                        // position.
                        if (groupProducts?.Any() != true) continue;

                        SectionProductFamilyObject productGroupFamily = new SectionProductFamilyObject()
                        {
                            productFamily = new SectionProductFamily() { ProductFamilyID = productFamilyID, Position = position, ProductsHasImages = true },
                            productFamilyTranslation = new SectionProductFamilyTranslation() { Description = item.Name, Name = item.Name, LanguageID = CurrentLanguage.LanguageID, ProductFamilyID = productFamilyID },
                            FamilyProductGroup = groupProducts,
                            AllProducts = products.Where(x => groupProducts.Any(y => y.ProductID == x.product.ProductID)).ToList(),
                            StoreID = store.store.StoreID,
                            IsDailyMenuFamily = false,
                            manager = this
                        };

                        // Without a group image, the first image of the group's first product is
                        // used.
                        productGroupFamily.productFamily.Image = item.Image ?? productGroupFamily.AllProducts?.FirstOrDefault()?.images?.FirstOrDefault()?.ProductImagePath ?? null;
                        // A group whose products are all absent from the list is left out but
                        // still uses up an id and a position.
                        if (productGroupFamily.AllProducts != null && productGroupFamily.AllProducts.Any())
                        {
                            productTree.Add(productGroupFamily);
                        }

                        productFamilyID--;
                        position--;
                    }
                }
            }
            
            return productTree;
        }

        /// <summary>
        /// Get's the ProductFamilies List
        /// </summary>
        /// <param name="storeID"></param>
        /// <returns></returns>
        public List<SectionProductFamilyObject> GetAllFamilies(long storeID)
        {
            // Returns the cached list object itself, so changes a caller makes also reach the
            // cache.
            return _PRODUCT_ALL_FAMILY_[storeID];
        }

        /// <summary>
        /// Returns a IEnumerable with Families and SubFamilies 
        /// </summary>
        /// <returns></returns>
        public IEnumerable<SectionProductFamilyObject> GetProductFamiliesWithProduction(StoreObject store)
        {
            try
            {
                // Called only for its effect on the caches; its return value is ignored.
                GetProducts(store, true);
                var allFamilies = _PRODUCT_ALL_FAMILY_[store.store.StoreID];
                if (allFamilies != null)
                {
                    // The filter is lazy and runs when the caller enumerates the result; null is
                    // returned on any exception or when no cache entry exists.
                    return allFamilies.Where(x => x.productFamily.ProdutionTableValidation.HasValue);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Requests a List of populated families from the MW
        /// </summary>
        /// <returns></returns>
        public List<SectionProductFamilyObject> GetProductFamilies(StoreObject store, bool localStock = false, int? deliveryType = null, bool publishedFamiliesOnly = true, bool refresh = false, bool filterAvailable = false)
        {
            // Stays null when any step throws; the error is logged.
            List<SectionProductFamilyObject> result = null;

            try
            {
                var cachedProducts = GetProducts(store, publishedFamiliesOnly, refresh);

                var familyTree = _PRODUCT_ALL_FAMILY_[store.store.StoreID];

                List<SectionProductStore> onlineStock = null;

                // Exclusions for the delivery type are applied before stock, so excluded products
                // never get a stock lookup.
                cachedProducts = GetFiterExclusionsProducts(store.store.StoreID, cachedProducts, deliveryType, filterAvailable);

                // Get with local stock
                if (localStock && store.store.StockManagement == true)
                {
                    onlineStock = GetOnlineStoreStock(store.store.StoreID);
                    foreach (var product in cachedProducts)
                    {
                        // A product with no stock row gets null for Stock, StockID and
                        // AvailableStock.
                        var stock = onlineStock.Where(x => x.ProductID == product.product.ProductID)?.FirstOrDefault();
                        product.productStore.Stock = stock?.AvailableStock;
                        product.productStore.StockID = stock?.ProductID;
                        product.productStore.AvailableStock = stock?.AvailableStock;
                    }
                }

                // Child products are dropped so that only top-level products are placed in
                // families.
                cachedProducts = cachedProducts.FindAll(x => x.product.ProductParentId == null);

                result = GetProductAndFamiliesTree(familyTree, cachedProducts, store, localStock);
                // Sorting by Position puts the product groups (-20000 and below) first, then the
                // daily-menu family (-10000), then the families with higher positions.
                result = result.OrderBy(x => x.productFamily.Position).ToList();

            }
            catch (Exception e) { Log.WriteLine(TraceLevel.Error, Utils.GetFullMessage(e), "Manager->GetProductFamilies"); }

            return result;
        }
        #endregion
    }
}
