/*
 * Holds one catalogue product of a store together with its related rows, and loads a store's whole
 * catalogue in one REST call. GetProducts caches per store ID in the manager's dictionaries. One
 * answer fills the product list plus the families, groups, exclusions, characteristics, upgrades
 * and ingredients for that store, so these caches are replaced together. Convert drops unusable
 * entries and fills in nulls so each product it returns has store data, a translation and lists.
 * StockChanged fires only when OnStockChanged is called.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A product of a store's catalogue: the product with its store data, translation, images, families and daily windows.
    /// </summary>
    public class SectionProductObject
    {
        public event EventHandler<StockChangedArgs> StockChanged;

        public SectionProduct product { get; set; }
        public SectionProductStore productStore { get; set; }
        public SectionProductTranslation productTranslation { get; set; }
        /// <summary>
        /// The initializers do not survive a JSON null, which deserialization writes over them;
        /// Convert puts empty lists back in that case.
        /// </summary>
        public List<SectionProductFamily> ProductFamilies { get; set; } = new List<SectionProductFamily>();
        public List<SectionProductImage> images { get; set; } = new List<SectionProductImage>();
        public List<SectionProductDailyTypeProduct> ProductDailyTypeProducts { get; set; } = new List<SectionProductDailyTypeProduct>();

        /// <summary>
        /// Null when product is null.
        /// </summary>
        public decimal? Price => product?.Price;

        /// <summary>
        /// A daily product belongs to the store's daily menu.
        /// </summary>
        public bool IsDailyMenu => product?.IsDailyProduct == true;

        /// <summary>
        /// Start of the daily-menu product's time window; zero for other products.
        /// </summary>
        public TimeSpan DailyMenuDailyStartTime => IsDailyMenu ? product.GetDailyStartTime() : TimeSpan.Zero;

        public void OnStockChanged(StockChangedArgs e)
        {
            StockChanged?.Invoke(this, e);
        }

        /// <summary>
        /// The store's products, loaded once with every per-store catalogue cache of the manager;
        /// refresh loads them again. Null when loading fails and nothing is cached.
        /// </summary>
        public static List<SectionProductObject> GetProducts(Manager manager, StoreObject store, bool refresh, bool publishedFamiliesOnly)
        {
            long storeID = store.store.StoreID;
            // TryGetValue leaves products null when the store has no entry. An entry holding null
            // is treated the same way, so the catalogue is loaded.
            manager._PRODUCTS_.TryGetValue(storeID, out List<SectionProductObject> products);
            // On refresh, products still holds the cached list, so a failed reload returns the old
            // list rather than null.
            if (products != null && !refresh)
            {
                return products;
            }

            try
            {
                // Example: ApiVersion 2 calls GetProductsV2, while ApiVersion 1 or lower calls
                // GetProducts.
                string apiVersion = manager.ApiVersion > 1 ? $"V{manager.ApiVersion}" : "";
                // Language and publishedFamiliesOnly shape the request but not the cache key. A
                // cached list therefore keeps the language and filter of its first load until
                // refresh is passed.
                string path = $"api/query/GetProducts{apiVersion}?storeID={storeID}&languageid={manager.CurrentLanguage.LanguageID}&publishedFamiliesOnly={publishedFamiliesOnly}";
                // A null deserialization becomes an empty ProductsResult, so the caches are then
                // overwritten with empty lists rather than kept.
                ProductsResult result = Utils.Deserialize<ProductsResult>(manager.http.getRestResponse(path)) ?? new ProductsResult();

                products = Convert(manager, result);
                List<SectionProductFamilyObject> families = result.ProductFamilies ?? new List<SectionProductFamilyObject>();
                foreach (var family in families)
                {
                    // Families are stamped with the store ID and manager after deserialization,
                    // and code reading those members depends on this step.
                    family.StoreID = storeID;
                    family.manager = manager;
                }

                // The caches are written only after conversion has succeeded, so an exception
                // before this point leaves every one of them untouched.
                manager._PRODUCTS_[storeID] = products;
                manager._PRODUCT_ALL_FAMILY_[storeID] = families;
                // ProductGroups is stored as received and may be null, whereas the other lists get
                // an empty list in place of null.
                manager._PRODUCT_GROUPS[storeID] = result.ProductGroups;
                manager._PRODUCT_EXCLUSION_DELIVERY_[storeID] = result.ProductExclusionsDelivery ?? new List<SectionProductDeliveryExclusion>();
                manager._PRODUCT_EXCLUSION_DAY_[storeID] = result.ProductExclusionsDay ?? new List<SectionProductDaily>();
                manager._PRODUCT_CHARATERISTIC[storeID] = result.ProductCharacteristics ?? new List<SectionProductCharacteristic>();
                manager._PRODUCT_UPGRADE[storeID] = result.ProductUpgrades ?? new List<SectionProductUpgrade>();
                manager._PRODUCT_INGREDIENT_[storeID] = result.ProductIngredients ?? new List<SectionProductIngredient>();
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductObject->GetProducts");
            }

            return products;
        }

        /// <summary>
        /// The products of a products answer, each with its store data and lists present.
        /// </summary>
        public static List<SectionProductObject> Convert(Manager manager, ProductsResult result)
        {
            // Null items and items without a product are dropped, because the defaults below read
            // item.product.ProductID.
            List<SectionProductObject> products = result?.Products?.Where(x => x?.product != null).ToList() ?? new List<SectionProductObject>();
            foreach (var item in products)
            {
                // A missing store row is replaced by one that carries only the ProductID, with its
                // other fields at their defaults.
                item.productStore = item.productStore ?? new SectionProductStore() { ProductID = item.product.ProductID };
                item.productTranslation = item.productTranslation ?? new SectionProductTranslation();
                item.ProductFamilies = item.ProductFamilies ?? new List<SectionProductFamily>();
                item.images = item.images ?? new List<SectionProductImage>();
                item.ProductDailyTypeProducts = item.ProductDailyTypeProducts ?? new List<SectionProductDailyTypeProduct>();
            }
            return products;
        }

        /// <summary>
        /// The store's remaining daily stock per product; null on failure.
        /// </summary>
        public static List<SectionProductDailyStock> GetDailyStock(Manager manager, long storeId)
        {
            try
            {
                // Unlike GetReservations, there is no empty-list fallback here: a null from
                // Utils.Deserialize is returned as is.
                return Utils.Deserialize<List<SectionProductDailyStock>>(manager.http.getRestResponse($"api/store/GetStoreDailyStock?storeId={storeId}"));
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "SectionProductObject->GetDailyStock");
            }
            return null;
        }
    }
}
