/*
 * Tests the Manager's catalogue, family tree, exclusion filters, cart building, stock, highlights,
 * start data, store services and CMS jobs against the seeded back end reached through
 * BackendTests. Some tests add rows to Server.Middleware tables before they call NewManager, so
 * the new manager loads those extra rows along with the seed. The helpers Ids and AddRow keep the
 * asserts short: Ids keeps product order, so sequence asserts also check ordering.
 */
using Backend;
using Newtonsoft.Json.Linq;
using RestaurantApp.GoogleMapPlaceAPI;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RestaurantApp.Tests
{
    /// <summary>
    /// The Manager's catalogue and store information jobs against the back-end stand-in and its
    /// seed: store 101 (Mar Salgado Chiado) holds families, a menu, an ingredient, groups and daily
    /// products; store 102 (Forno da Vila Boavista) manages stock and has a production-table family.
    /// </summary>
    public class CatalogueTests : BackendTests
    {
        /// <summary>
        /// Projects product ids in their original order, so that Equal checks both membership and
        /// sequence.
        /// </summary>
        private static long[] Ids(IEnumerable<SectionProductObject> products)
        {
            return products.Select(x => x.product.ProductID).ToArray();
        }

        /// <summary>
        /// Serialises an anonymous object into a JObject, whose property names become the row's
        /// fields in the middleware table.
        /// </summary>
        private void AddRow(List<JObject> rows, object row)
        {
            rows.Add(JObject.FromObject(row));
        }

        [Fact]
        public void StoresGiveTheirOwnCatalogueInTheLanguage()
        {
            var manager = NewManager();
            var chiado = manager.GetStore(101);
            var boavista = manager.GetStore(102);

            Assert.Equal(new long[] { 2001, 2002, 2003, 2004, 2005 }, Ids(manager.GetProducts(boavista)));
            Assert.Contains(1001, Ids(manager.GetProducts(chiado)));
            Assert.DoesNotContain(1013, Ids(manager.GetProducts(chiado)));
            // Product 1013 only shows up when unpublished families are included.
            Assert.Contains(1013, Ids(manager.GetProducts(chiado, publishedFamiliesOnly: false, refresh: true)));
            Assert.Equal("Polvo à lagareiro", manager.GetProduct(chiado, 1003).productTranslation.Name);
            // The external id 9001 maps to product 1001.
            Assert.Equal(1001, manager.GetProductByExternalID(chiado, 9001).product.ProductID);
            // A list holding a Chiado product passes, while a list holding only the Boavista
            // product 2001 fails.
            Assert.True(manager.CheckValidProducts(chiado, new List<long>() { 2001, 1003 }));
            Assert.False(manager.CheckValidProducts(chiado, new List<long>() { 2001 }));
            // Each store gets its own offline file path.
            Assert.NotEqual(manager.GetProductsOfflinePath(chiado), manager.GetProductsOfflinePath(boavista));

            var english = NewManager();
            english.CurrentLanguage = new Language() { LanguageID = 2, Locale = "en-GB" };
            // With language 2, the same product resolves to its English translation.
            Assert.Equal("Octopus lagareiro", english.GetProduct(english.GetStore(101), 1003).productTranslation.Name);

            Assert.Null(manager.GetStore(999));
            // An unknown store gives null for both the store and its products.
            Assert.Null(manager.GetProducts(new StoreObject() { store = new StoreObject.Store() { StoreID = 999 } }));
        }

        [Fact]
        public void FamilyTreePutsGroupsThenDailyMenuThenFamilies()
        {
            // A group whose products are all missing still takes an id; an earlier daily product comes first.
            AddRow(Server.Middleware.ProductGroups, new { StoreID = 101, ProductGroupID = 2, Name = "Esgotados", Products = new[] { 9999 } });
            // Group 3 holds only the menu 1005.
            AddRow(Server.Middleware.ProductGroups, new { StoreID = 101, ProductGroupID = 3, Name = "Menus", Products = new[] { 1005 } });
            // This daily product has a start time and no explicit position.
            AddRow(Server.Middleware.Products, new { StoreID = 101, ProductID = 1014, Price = 2.5m, IsDailyProduct = true, DailyStartTime = "11:00:00" });
            var manager = NewManager();

            var tree = manager.GetProductFamilies(manager.GetStore(101));

            // Groups come first, then the daily menu family (99999999), then the real families 10,
            // 11 and 13. Group 3 appears as 999999997 and the seed's chef group as 999999999;
            // group 2, whose products are all missing, appears nowhere.
            Assert.Equal(new long[] { 999999997, 999999999, 99999999, 10, 11, 13 }, tree.Select(x => x.productFamily.ProductFamilyID));
            // Positions follow the same order: -20002 and -20000 for the groups, -10000 for the
            // daily menu, then 1 to 3 for the families.
            Assert.Equal(new[] { -20002, -20000, -10000, 1, 2, 3 }, tree.Select(x => x.productFamily.Position));
            Assert.Equal(new long[] { 1005 }, Ids(tree[0].AllProducts));
            Assert.Equal("Sugestões do chef", tree[1].productFamilyTranslation.Name);
            Assert.Equal(new long[] { 1014, 1011 }, Ids(tree[2].AllProducts).Take(2));
            // Daily products are renumbered from 1, and 1014 comes before 1011.
            Assert.Equal(new[] { 1, 2 }, tree[2].AllProducts.Take(2).Select(x => x.product.Position));
            Assert.True(tree[2].IsDailyMenuFamily);
            Assert.Equal(new long[] { 1003, 1004, 1005 }, Ids(tree[4].AllProducts).Take(3));
            // The fifth entry, family 11, holds 1003, 1004 and 1005 directly and 1006 through its
            // only subfamily.
            Assert.Equal(new long[] { 1006 }, Ids(tree[4].SubFamilies.Single().AllProducts));
            Assert.Equal(new long[] { 1006 }, Ids(manager.GetProductForFamily(12, 101)));
            // GetAllFamilies also lists subfamily 12 as a flat entry.
            Assert.Contains(manager.GetAllFamilies(101), x => x.productFamily.ProductFamilyID == 12);

            // Marks 1001 as unavailable in store 101 for the refreshed query below.
            manager.AddUpdateDataProduct(101, new Manager.UpdateData() { Product = 1001, StoreAvailable = false });
            var all = manager.GetProductFamilies(manager.GetStore(101), deliveryType: 2, publishedFamiliesOnly: false, refresh: true, filterAvailable: true);
            // With delivery type 2, unpublished families and availability filtering, family 14
            // keeps only 1013 and family 10 is gone from the result.
            Assert.Equal(new long[] { 1013 }, Ids(all.Single(x => x.productFamily.ProductFamilyID == 14).AllProducts));
            Assert.DoesNotContain(all, x => x.productFamily.ProductFamilyID == 10);
        }

        [Fact]
        public void ExclusionFiltersDropProductsByDeliveryDayDateTimeAvailabilityAndTemplate()
        {
            // Adding twelve hours puts the time half a day away; Hours drops whole days, so 15:30
            // becomes 03:30:00, and seconds are cut off.
            var now = DateTime.Now.TimeOfDay.Add(TimeSpan.FromHours(12));
            var outside = new TimeSpan(now.Hours, now.Minutes, 0).ToString();
            // A day exclusion for today removes 1001.
            AddRow(Server.Middleware.DayExclusions, new { StoreID = 101, DayOfWeek = (int)DateTime.Today.DayOfWeek, ProductID = 1001 });
            // Product 1101 starts tomorrow and 1102 ended yesterday, so both are dropped; 1103
            // runs today only and is kept.
            AddRow(Server.Middleware.Products, new { StoreID = 101, ProductID = 1101, ProductFamilyID = 10, StartDate = DateTime.Today.AddDays(1) });
            AddRow(Server.Middleware.Products, new { StoreID = 101, ProductID = 1102, ProductFamilyID = 10, EndDate = DateTime.Today.AddDays(-1) });
            AddRow(Server.Middleware.Products, new { StoreID = 101, ProductID = 1103, ProductFamilyID = 10, StartDate = DateTime.Today, EndDate = DateTime.Today });
            // Product 1104's only window lies outside the current time, so it is dropped; 1105
            // also has an all-day window and is kept.
            AddRow(Server.Middleware.Products, new { StoreID = 101, ProductID = 1104, ProductFamilyID = 10, DailyWindows = new[] { new { StartTime = outside, EndTime = outside } } });
            AddRow(Server.Middleware.Products, new { StoreID = 101, ProductID = 1105, ProductFamilyID = 10, DailyWindows = new[] { new { StartTime = outside, EndTime = outside }, new { StartTime = "00:00:00", EndTime = "23:59:59" } } });
            var manager = NewManager();
            var tested = new long[] { 1001, 1002, 1003, 1101, 1102, 1103, 1104, 1105 };
            var products = manager.GetProducts(manager.GetStore(101)).Where(x => tested.Contains(x.product.ProductID)).ToList();
            manager.AddUpdateDataProduct(101, new Manager.UpdateData() { Product = 1103, StoreAvailable = false });
            // The reset clears 1103's unavailable mark, so only 1003's mark applies below.
            manager.ResetUpdateDataProduct();
            manager.AddUpdateDataProduct(101, new Manager.UpdateData() { Product = 1003, StoreAvailable = false });

            // Delivery type 2 also drops 1002, which is kept when no delivery type is given.
            Assert.Equal(new long[] { 1003, 1103, 1105 }, Ids(manager.GetFiterExclusionsProducts(101, products, deliveryType: 2)));
            // Only with filterAvailable is 1003, marked unavailable, removed.
            Assert.Equal(new long[] { 1103, 1105 }, Ids(manager.GetFiterExclusionsProducts(101, products, deliveryType: 2, filterAvailable: true)));
            Assert.Equal(new long[] { 1002, 1003, 1103, 1105 }, Ids(manager.GetFiterExclusionsProducts(101, products)));

            manager.UsedProductTemplates = new[] { new ProductTemplate() { ProductTemplateID = 1 } };
            // With template 1 in use, filter type 1 leaves only 1003, while filter type 2 gives
            // the same result as no template filter.
            Assert.Equal(new long[] { 1003 }, Ids(manager.GetFiterExclusionsProducts(101, products, templateFilterType: 1)));
            Assert.Equal(new long[] { 1003, 1103, 1105 }, Ids(manager.GetFiterExclusionsProducts(101, products, templateFilterType: 2)));
        }

        [Fact]
        public void CharacteristicsUpgradesTagsBarcodesImagesAndSearch()
        {
            var manager = NewManager();
            var chiado = manager.GetStore(101);
            var octopus = manager.GetProduct(chiado, 1003);

            Assert.Equal("Sem glúten", manager.GetCharacteristics(octopus).Single().Characteristic);
            Assert.Equal(new long?[] { 1004 }, manager.GetProductUpgradeList(octopus).Select(x => x.ProductUpgradeID));
            // For product 1001 the upgrade answer is 1001 itself.
            Assert.Equal(1001, manager.GetProductUpgrade(manager.GetProduct(chiado, 1001)));

            var tags = manager.GetSectionProductStoreTags(chiado);
            // Products are found both by a numeric barcode and by a text tag, using Chiado's tags.
            Assert.Equal(1001, manager.GetProductWithBarcode("5601000010017", 101, tags).product.ProductID);
            Assert.Equal(1009, manager.GetProductWithBarcode("vv-copo", 101, tags).product.ProductID);
            Assert.Null(manager.GetProductWithBarcode("0000", 101, tags));
            // An unknown code gives null, and so does a lookup in store 102 with Chiado's tags.
            Assert.Null(manager.GetProductWithBarcode("5602000020019", 102, tags));
            Assert.Null(manager.GetSectionProductStoreTags(new StoreObject() { store = new StoreObject.Store() { StoreID = 999 } }));

            // Subset checks that these three paths are among all the image URLs.
            Assert.Subset(new HashSet<string>(manager.GetAllImageUrls()), new HashSet<string>() { "produtos/polvo.jpg", "familias/peixe.jpg", "produtos/batata.jpg" });

            // The searchable list is empty until SetSearchableProducts fills it.
            Assert.Empty(manager.GetSearchableProducts(chiado));
            manager.SetSearchableProducts(chiado);
            Assert.Contains(1003, Ids(manager.GetSearchableProducts(chiado)));
            // Product 1006, which lives only in a subfamily, is not made searchable.
            Assert.DoesNotContain(1006, Ids(manager.GetSearchableProducts(chiado)));
            var unknown = new StoreObject() { store = new StoreObject.Store() { StoreID = 999 } };
            manager.SetSearchableProducts(unknown);
            // For an unknown store, setting does nothing and reading gives null.
            Assert.Null(manager.GetSearchableProducts(unknown));
        }

        [Fact]
        public void AddBuildsMenusSuggestsMergesLinesAndPricesExtras()
        {
            var manager = NewManager();
            var chiado = manager.GetStore(101);
            SectionProductObject Product(long id) => manager.GetProduct(chiado, id);
            manager.CreateCart(101);
            var cart = manager.CurrentCart;

            // Adding the menu returns its line and outputs the choices for its current level: 1003
            // and 1006.
            var menu = cart.Add(Product(1005), 1, out List<SectionProductObject> choices, out string levelDescription);
            Assert.Equal(new long[] { 1003, 1006 }, Ids(choices));
            // Adding 1003 next fills the menu's first level, and 1008, never added directly,
            // follows as a level 1 line of the menu.
            cart.Add(Product(1003));
            var clams = cart.Add(Product(1001), 1, groupLines: true);
            // With groupLines, the second 1001 merges into the first line, whose quantity becomes
            // 2.
            cart.Add(Product(1001), 1, groupLines: true);
            var potatoes = new SectionProductIngredient() { ProductIngredientID = 1010, quantity = 1 };
            // Ingredient 1010 is added to 1006 and its price is included in the line's unit price
            // of 16.5.
            var withPotatoes = cart.Add(Product(1006), 1, ingredients: new List<SectionProductIngredient>() { potatoes }, groupLines: true);

            Assert.Equal(new long[] { 1005, 1003, 1008, 1001, 1006 }, cart.Lines.Select(x => x.Product.product.ProductID));
            Assert.Equal(new int?[] { null, menu.Id, menu.Id, null, null }, cart.Lines.Select(x => x.ParentId));
            Assert.Equal(new int?[] { 0, 0, 1 }, cart.Lines.Take(3).Select(x => x.MenuLevel));
            Assert.Equal(2, clams.Quantity);
            Assert.Equal(16.5m, withPotatoes.UnitPrice);
            // The total sums the five line amounts: 19 + 16.5 + 1.5 + 19 + 16.5 = 72.5.
            Assert.Equal(19m + 16.5m + 1.5m + 19m + 16.5m, cart.Total);

            cart.Add(Product(1003), 1, out _, out _, out List<SectionProductObject> suggestions, out _, out _);
            Assert.Equal(new long[] { 1009, 1008 }, Ids(suggestions));
            cart.Add(Product(1003), 1, out _, out _, out suggestions, out _, out _, excludedFreeQuantity: true);
            // With excludedFreeQuantity, 1008 drops out of the suggestions for 1003.
            Assert.Equal(new long[] { 1009 }, Ids(suggestions));
        }

        [Fact]
        public void StockOfTheStoreOfTheProductionTableAndOfTheDay()
        {
            var manager = NewManager();
            var boavista = manager.GetStore(102);
            // Store 102 reports the available stocks 12, 0 and 5; an unknown store gives null.
            Assert.Equal(new decimal?[] { 12, 0, 5 }, manager.GetOnlineStoreStock(102).Select(x => x.AvailableStock));
            Assert.Null(manager.GetOnlineStoreStock(999));
            Assert.Equal(new long[] { 2004 }, Ids(manager.GetProductFamilies(boavista).Last().Products));
            // Only family 22 is a production-table family.
            Assert.Equal(22, manager.GetProductFamiliesWithProduction(boavista).Single().productFamily.ProductFamilyID);
            Assert.Equal(12, manager.GetProductFamilies(boavista, localStock: true)[0].Products[0].productStore.Stock);

            Server.Middleware.Stock[0]["Stock"] = 7;
            // Changing the middleware stock row to 7 and refreshing gives product 2001 a stock of
            // 7 with StockID 2001.
            manager.UpdateAvailableStock(102);
            Assert.Equal((7m, 2001L), (manager.GetProduct(boavista, 2001).productStore.Stock.Value, manager.GetProduct(boavista, 2001).productStore.StockID.Value));

            manager.CreateCart(102);
            // Product 2002 is refused, and Add returns null without adding a line.
            Assert.Null(manager.CurrentCart.Add(manager.GetProduct(boavista, 2002)));
            Assert.NotNull(manager.CurrentCart.Add(manager.GetProduct(boavista, 2003), 2));
            // Two of 2003 are accepted, but one more is refused, so the cart keeps a single line.
            Assert.Null(manager.CurrentCart.Add(manager.GetProduct(boavista, 2003), 1));
            Assert.Single(manager.CurrentCart.Lines);

            var daily = NewManager();
            var chiado = daily.GetStore(101);
            daily.CreateCart(101);
            daily.CurrentCart.Add(daily.GetProduct(chiado, 1011), 25);
            daily.CurrentCart.Add(daily.GetProduct(chiado, 1001), 1);
            // The daily stock check cuts 1011 from 25 to 20, removes the 1001 line and reports
            // QuantityChanged.
            Assert.Equal(Cart.ValidationResult.QuantityChanged, daily.UpdateProductCartDailyStock());
            Assert.Equal(new[] { (1011L, 20m) }, daily.CurrentCart.Lines.Select(x => (x.ProductId, x.Quantity)));
        }

        [Fact]
        public void HighlightsOfAStoreAtAMomentInALanguage()
        {
            var manager = NewManager();

            Assert.Equal(new long[] { 2001 }, manager.GetProductHighlights(storeID: 102).Select(x => x.ProductID));
            // At the given moment, store 102 highlights 2002 instead of 2001; language 2 has no
            // highlights.
            Assert.Equal(new long[] { 2002 }, manager.GetProductHighlights(dateTime: new DateTime(2024, 7, 1, 12, 0, 0), storeID: 102).Select(x => x.ProductID));
            Assert.Empty(manager.GetProductHighlights(languageID: 2, storeID: 102));

            // Store highlights are read from ProductsHighlights, so that list is filled first.
            manager.ProductsHighlights = manager.GetProductHighlights().ToList();
            Assert.Equal(new long[] { 1003, 1001 }, Ids(manager.GetStoreHighlightsProducts(101)));
        }

        [Fact]
        public async Task StartDataShoppingCentresEmployeesAndLoyalty()
        {
            var manager = NewManager();
            await manager.GetInit(new Location() { lat = 41.16, lng = -8.63 });
            var data = manager.BaseData;
            // With this location the stores come back as 102, 103, 101; without a location they
            // come back as 101, 102, 103.
            Assert.Equal(new long[] { 102, 103, 101 }, data.NewStores.Select(x => x.store.StoreID));
            Assert.Equal(new long[] { 103 }, data.StoresWithShadow.Select(x => x.store.StoreID));
            Assert.Equal(new[] { "Polvo à lagareiro", "Pizza Margherita" }, data.SuggestedProducts.Select(x => x.productTranslation.Name));
            await manager.GetInit(null, 2, "en-GB");
            data = manager.BaseData;
            Assert.Equal(new long[] { 101, 102, 103 }, data.NewStores.Select(x => x.store.StoreID));
            Assert.Equal("Octopus lagareiro", data.SuggestedProducts[0].productTranslation.Name);
            // With LoadInit false, GetInit still fills the languages in BaseData.
            manager.LoadInit = false;
            await manager.GetInit(null);
            Assert.Equal(new[] { "pt-PT", "en-GB" }, manager.BaseData.Languages.Select(x => x.Locale));

            // Shopping centre 1 contains only store 103.
            Assert.Equal(new long[] { 103 }, manager.GetStoresShopping(1).Select(x => x.store.StoreID));
            Assert.True(manager.UseLoyalty(101));
            Assert.False(manager.UseLoyalty(103));

            // A wrong password fails; the seeded one succeeds and gives access to stores 101 and
            // 103.
            Assert.False(manager.EmployeeLogin("gerente.chiado", "errada"));
            Assert.True(manager.EmployeeLogin("gerente.chiado", "Caixa#101"));
            Assert.Equal(new long[] { 101, 103 }, manager.GetEmployeeStores().Select(x => x.store.StoreID));
        }

        [Fact]
        public void StoreServicesDeliverySlotsDirectoriesAndOccupancy()
        {
            var manager = NewManager();
            var chiado = manager.GetStore(101);

            // Chiado has 12 delivery slots and store 102 has none.
            Assert.Equal(12, manager.GetDeliverySlots(chiado).Count);
            Assert.Empty(manager.GetDeliverySlots(manager.GetStore(102)));
            manager.CreateCart(101);
            // With an empty cart, no slot is available.
            Assert.Empty(manager.GetDeliverySlotsAvailable(chiado));
            manager.CurrentCart.Add(manager.GetProduct(chiado, 1007), 1);
            // After 1007 is added, every available slot is of type 1 and starts in the future.
            Assert.All(manager.GetDeliverySlotsAvailable(chiado), x => Assert.True(x.DeliverySlotTypeId == 1 && x.StartDate > DateTime.Now));
            manager.CurrentCart.Add(manager.GetProduct(chiado, 1004), 1);
            // Adding 1004 makes type 2 slots available as well.
            Assert.Contains(manager.GetDeliverySlotsAvailable(chiado), x => x.DeliverySlotTypeId == 2);

            Assert.Equal("Entregas ao domicílio", manager.GetAPIExternal(101).Single().Name);
            Assert.Null(manager.GetAPIExternal(999));
            Assert.Equal(new[] { "Cozinha", "Sala" }, manager.GetBusinessDirectoryDepartments(manager.GetBusinessDirectories()[0].BusinessDirectoryId).Select(x => x.Name));
            // The call fills StagingConfigNotifications rather than returning the notifications.
            manager.GetStagingConfigNotifications();
            Assert.Equal("Nova versão da aplicação disponível.", manager.StagingConfigNotifications.Single().Message);
            Assert.Equal(2, manager.GetAxisOccupancy(101).Count);
        }

        [Fact]
        public async Task CmsAndAdvertisingForTheAppAndAShoppingCentre()
        {
            var manager = NewManager();

            Assert.Equal("Horário de verão", manager.GetCms(languageID: 1, CmsGroupId: 1).Single().Title);
            // CMS group 0 with store entries gives items 1 and 3.
            Assert.Equal(new long[] { 1, 3 }, manager.GetCms(languageID: 1, CmsGroupId: 0, getCmsStores: true).Select(x => x.CmsID));
            // A group can also be chosen by name, and language 2 gives the English title.
            Assert.Equal("Summer hours", manager.GetCms(languageID: 2, CmsGroupName: "Informacoes").Single().Title);

            var app = manager.GetAdvertisingForApp();
            // Advertising for the app uses language 1, with no brand and no shopping centre.
            Assert.Equal((1, null, null), (app.LanguageId, app.BrandId, app.ShoppingId));
            Assert.Equal(1, (await manager.GetAdvertisingForShopping(1)).ShoppingId);
            // Shopping centre 2 has no advertising and gives null; all advertising together counts
            // 4 items.
            Assert.Null(await manager.GetAdvertisingForShopping(2));
            Assert.Equal(4, (await manager.GetAdvertising()).Count);
        }
    }
}
