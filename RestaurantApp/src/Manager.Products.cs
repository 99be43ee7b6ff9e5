/*
 * Product queries for the partial Manager class, answered from per-store collections keyed by
 * store ID. The main filter takes a product list and removes items step by step: delivery-type
 * exclusions, weekday exclusions, items outside their sale dates, unavailable items, items outside
 * their daily time windows, and items chosen by the product templates. Lookups by ID,
 * characteristics and upgrades read the same store-keyed data without that filtering.
 * GetSearchableProducts returns an empty list for a store until SetSearchableProducts has stored a
 * list for it.
 */
using Logging;
using Newtonsoft.Json;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static RestaurantApp.Cart;

namespace RestaurantApp
{
    public partial class Manager
    {
        /// <summary>
        /// Each step reassigns products, so if any step throws, the catch logs the message and
        /// returns the list as filtered up to that point. Except keeps only distinct elements, so
        /// duplicate entries in the input collapse after the first step that removes anything.
        /// </summary>
        public List<SectionProductObject> GetFiterExclusionsProducts(long storeID, List<SectionProductObject> products, int? deliveryType = null
            , bool filterAvailable = false, int templateFilterType = 0)
        {
            try
            {

                // default for int? is null, so this step runs for any supplied delivery type,
                // including 0, and is skipped only when the caller passes none.
                if (deliveryType != default && _PRODUCT_EXCLUSION_DELIVERY_[storeID] != null)
                {
                    var ProductExceptions = _PRODUCT_EXCLUSION_DELIVERY_[storeID].Where(e => e.DeliveryTypeID == deliveryType.Value).Join(products,
                        exc => exc.ProductID, prod => prod.product.ProductID,
                        (exc, prod) => prod);

                    products = products.Except(ProductExceptions).ToList();
                }

                if (_PRODUCT_EXCLUSION_DAY_[storeID] != null)
                {
                    // DayOfWeek is cast to int, with Sunday as 0, so the exclusion rows must use
                    // the same numbering.
                    var ProductExceptions = _PRODUCT_EXCLUSION_DAY_[storeID].Where(e => e.DayOfWeek == (int)DateTime.Now.DayOfWeek).Join(products,
                       exc => exc.ProductID, prod => prod.product.ProductID,
                       (exc, prod) => prod);

                    products = products.Except(ProductExceptions).ToList();
                }

                if (products != null && products.Any(q => q.product.StartDate.HasValue || q.product.EndDate.HasValue))
                {
                    // These fallback bounds stand in for a missing StartDate or EndDate. A product
                    // with only an EndDate that is earlier than today is dropped, and its missing
                    // start never blocks it.
                    DateTime startDate = new DateTime(2000, 1, 1);
                    DateTime endDate = new DateTime(2099, 1, 1);
                    // curDate is midnight today. A StartDate that carries a time of day later than
                    // midnight keeps the product hidden for all of its first day.
                    DateTime curDate = DateTime.Now.Date;
                    var SalesExceptions = products.Where(q => q.product.StartDate.HasValue || q.product.EndDate.HasValue)
                        .Where(q => curDate < q.product.StartDate.GetValueOrDefault(startDate) || curDate > q.product.EndDate.GetValueOrDefault(endDate));
                    if (SalesExceptions != default(IEnumerable<SectionProductObject>) && SalesExceptions.Any())
                    {
                        products = products.Except(SalesExceptions).ToList();
                    }
                }

                if (filterAvailable || this.ApplyProductFilterOnlyAvailabled)
                {
                    if (_UPDATEDATA_PRODUCTS.ContainsKey(storeID))
                    {
                        // Only update rows that carry both a product ID and a store availability
                        // value take part in the override.
                        if (_UPDATEDATA_PRODUCTS[storeID]?.Any(q => q.Product.HasValue && q.StoreAvailable.HasValue) == true)
                        {
                            List<Manager.UpdateData> exceptions = _UPDATEDATA_PRODUCTS[storeID].Where(q => q.Product.HasValue && q.StoreAvailable.HasValue).ToList();
                            // Pairs each update row with the matching products and keeps only the
                            // rows whose StoreAvailable differs from the product's current
                            // Available.
                            var ProductExceptions = exceptions.Join(
                                    products,
                                    exc => exc.Product, prod => prod.product.ProductID,
                                    (exc, prod) => new { exc, prod }
                                ).Where(a => a.exc.StoreAvailable != a.prod.product.Available).Select(a => a.exc);

                            foreach (Manager.UpdateData item in ProductExceptions)
                            {
                                // Writes the store value onto the product object itself rather
                                // than onto a copy. Any other list holding the same object sees
                                // the change.
                                products.FirstOrDefault(q => q.product.ProductID == item.Product).product.Available = item.StoreAvailable;
                            }
                        }
                    }

                    // A null Available counts as available, so only an explicit false removes the
                    // product.
                    if (products != null && products.Any(q => q.product.Available.GetValueOrDefault(true) == false))
                    {
                        var ProductExceptions = products.Where(q => q.product.Available.GetValueOrDefault(true) == false);

                        products = products.Except(ProductExceptions).ToList();
                    }

                }

                if (products != null && products.Any(q => q.ProductDailyTypeProducts.Any(w => !string.IsNullOrEmpty(w.StartTime))))
                {
                    var TimeExceptions = products.Where(q => q.ProductDailyTypeProducts.Any(w => !string.IsNullOrEmpty(w.StartTime)));
                    var now = DateTime.Now;
                    // The time is cut to whole seconds before the inclusive window comparison
                    // below.
                    var time = new TimeSpan(now.Hour, now.Minute, now.Second);
                    // An item with several daily windows is dropped when the current time falls
                    // inside none of them, and bounds are inclusive. Every window of a candidate
                    // item is checked, not only those with a StartTime.
                    TimeExceptions = TimeExceptions.Where(q => !q.ProductDailyTypeProducts.Any(w => time >= w.TimeDailyStart && time <= w.TimeDailyEnd));
                    if (TimeExceptions != null && TimeExceptions.Any())
                    {
                        products = products.Except(TimeExceptions).ToList();
                    }
                }

                // Mode 1 keeps only the template products, and mode 2 drops the products the
                // templates exclude. Mode 3 behaves like mode 1 when some template allows
                // suggestive products and otherwise returns an empty list. Any other value changes
                // nothing.
                if (templateFilterType > 0 && UsedProductTemplates?.Any() == true)
                {
                    IEnumerable<long> templateProds = null;
                    switch (templateFilterType)
                    {
                        case 1:
                            templateProds = SectionProductsTemplate.GetTemplateProducts(this, UsedProductTemplates);
                            products = products.Where(x => templateProds.Any(y => x.product.ProductID == y)).ToList();
                            break;
                        case 2:
                            templateProds = SectionProductsTemplate.GetTemplateExcludedProducts(this, UsedProductTemplates);
                            products = products.Where(x => !templateProds.Any(y => x.product.ProductID == y)).ToList();
                            break;
                        case 3:
                            var suggestiveTemplate = UsedProductTemplates.FirstOrDefault(x => x.AllowSuggestive);
                            if (suggestiveTemplate != null)
                            {
                                templateProds = SectionProductsTemplate.GetTemplateProducts(this, UsedProductTemplates);
                                products = products.Where(x => templateProds.Any(y => x.product.ProductID == y)).ToList();
                            }
                            else
                            {
                                // With no suggestive template, mode 3 returns an empty list rather
                                // than the unfiltered one.
                                products = new List<SectionProductObject>();
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetFiterExclusionsProducts");
            }

            return products;
        }

        public List<StoreObject> GetStoresShopping(long shoppongId)
        {
            try
            {
                // Blocks on the asynchronous call. A failure there is logged and turns into a null
                // result.
                return StoreObject.GetStoresShopping(this, shoppongId).Result;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Manager->GetStoresShopping");
            }
            return null;
        }

        public List<SectionProductObject> GetProducts(StoreObject store, bool publishedFamiliesOnly = true, bool refresh = false)
        {
            // Returns the store's products without any of the exclusion filtering done above.
            return SectionProductObject.GetProducts(this, store, refresh, publishedFamiliesOnly);
        }

        /// <summary>
        /// Get productobject from store
        /// </summary>
        public SectionProductObject GetProduct(StoreObject store, long productID)
        {
            try
            {
                // A missing ID gives null, but a thrown exception gives a new, empty
                // SectionProductObject, so callers must handle both results.
                return GetProducts(store).Where(x => x.product.ProductID == productID).FirstOrDefault();
            }
            catch
            {
                return new SectionProductObject();
            }
        }

        public SectionProductObject GetProductByExternalID(StoreObject store, long ProductExternalID)
        {
            try
            {
                // Products without an external ID compare as 0, so asking for external ID 0
                // matches the first such product.
                return GetProducts(store).Where(x => x.product.ProductExternalID.GetValueOrDefault() == ProductExternalID).FirstOrDefault();
            }
            catch
            {
                return new SectionProductObject();
            }
        }

        /// <summary>
        /// Get all productobjects from store for a family
        /// </summary>
        public List<SectionProductObject> GetProductForFamily(long productFamilyID, long storeID, bool filterAvailable = false)
        {
            // Takes the delivery type from the current cart, or null when there is no cart, which
            // skips the delivery exclusion. The template filter is left at 0. The store indexing
            // happens before the filter's try block, so an error there is not caught.
            var products = GetFiterExclusionsProducts(storeID, _PRODUCTS_[storeID], (int?)CurrentCart?.DeliveryType, filterAvailable);

            return products.Where(x => x.product.ProductFamilyID == productFamilyID).ToList();
        }

        public IEnumerable<SectionProductCharacteristic> GetCharacteristics(SectionProductObject product)
        {
            // -1 marks a missing store or product. In that case, and for a store with no
            // characteristic data, the method returns null rather than an empty sequence.
            long storeID = product?.productStore?.StoreID ?? -1;
            long productId = product?.product?.ProductID ?? -1;
            if (storeID == -1 || productId == -1)
            {
                return null;
            }

            if (!_PRODUCT_CHARATERISTIC.ContainsKey(storeID))
            {
                return null;
            }

            return _PRODUCT_CHARATERISTIC[storeID].Where(query => query.ProductID == productId);
        }

        public IEnumerable<SectionProductUpgrade> GetProductUpgradeList(SectionProductObject product)
        {
            long storeID = product?.productStore?.StoreID ?? -1;
            long productId = product?.product?.ProductID ?? -1;
            if (storeID == -1 || productId == -1)
            {
                return null;
            }

            if (!_PRODUCT_UPGRADE.ContainsKey(storeID))
            {
                return null;
            }

            var upgrades = _PRODUCT_UPGRADE[storeID].Where(query => query.ProductID == productId);
            // Count() runs the query once here, and the return statement builds the same query
            // again.
            if (upgrades != null && upgrades.Count() > 0)
            {
                return _PRODUCT_UPGRADE[storeID].Where(query => query.ProductID == productId);
            }
            // With no upgrade rows, a product maps to itself. For product 42 this returns one
            // entry with ProductID 42 and ProductUpgradeID 42.
            return new List<SectionProductUpgrade>() { new SectionProductUpgrade() { ProductID = productId, ProductUpgradeID = productId } };
        }

        public long? GetProductUpgrade(SectionProductObject product)
        {
            long storeID = product?.productStore?.StoreID ?? -1;
            long productId = product?.product?.ProductID ?? -1;
            if (storeID == -1 || productId == -1)
            {
                return null;
            }

            if (!_PRODUCT_UPGRADE.ContainsKey(storeID))
            {
                return null;
            }

            // Returns the first upgrade row's target. A store that has upgrade data but no row for
            // this product falls back to the product's own ID.
            return _PRODUCT_UPGRADE[storeID].Where(query => query.ProductID == productId)?.FirstOrDefault()?.ProductUpgradeID ?? productId;
        }


        public List<SectionProductObject> GetSearchableProducts(StoreObject store)
        {
            // store.store must be non-null, since its StoreID is read without a null check.
            if (!_PRODUCT_SEARCHABLE.ContainsKey(store.store.StoreID))
            {
                return new List<SectionProductObject>();
            }

            // When products were null at the last SetSearchableProducts call, the stored value is
            // null and is returned as is.
            return _PRODUCT_SEARCHABLE[store.store.StoreID];
        }

        public void SetSearchableProducts(StoreObject store)
        {
            var products = GetProducts(store);
            // Keeps only families that contain products.
            var families = GetProductFamilies(store)?.Where(query => query.Products.Count > 0).ToList() ?? new List<SectionProductFamilyObject>();
            var SubFam = families.Where(x => x.productFamily.ProductFamilyParentID.HasValue).ToList();
            // Keeps top-level families and any family that is the parent of a kept subfamily.
            // Example: top family A has child B, and B has products but no children of its own. A
            // is kept because it has no parent. B is dropped because no subfamily names B as its
            // parent, so B's products do not become searchable.
            families = families.Where(item => !item.productFamily.ProductFamilyParentID.HasValue || SubFam.Any(y => y.productFamily.ProductFamilyParentID == item.productFamily.ProductFamilyID)).ToList();

            var searchableProducts = products?.Where(item => families.Any(x => x.productFamily.ProductFamilyID == item.product.ProductFamilyID));

            // The lookup only tests for the key. The list is then overwritten or added, so each
            // call replaces the store's previous searchable list.
            if (_PRODUCT_SEARCHABLE.TryGetValue(store.store.StoreID, out _))
            {
                _PRODUCT_SEARCHABLE[store.store.StoreID] = searchableProducts != null ? searchableProducts.ToList() : null;
            }
            else
            {
                _PRODUCT_SEARCHABLE.Add(store.store.StoreID, searchableProducts != null ? searchableProducts.ToList() : null);
            }
        }
    }
}
