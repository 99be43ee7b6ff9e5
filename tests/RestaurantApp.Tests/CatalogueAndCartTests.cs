using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestaurantApp;
using RestaurantApp.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace RestaurantApp.Tests
{
    public class CatalogueAndCartTests : IDisposable
    {
        private readonly FakeBackEnd BackEnd = new FakeBackEnd();
        private readonly Manager Manager;

        private static object Product(long id, long? family, int position, decimal price, string name, object extra = null)
        {
            var product = JObject.FromObject(new { ProductID = id, ProductFamilyID = family, Position = position, Price = price });
            if (extra != null)
            {
                product.Merge(JObject.FromObject(extra));
            }
            return new { product, productTranslation = new { Name = name } };
        }

        private static object Family(long id, int position)
        {
            return new { productFamily = new { ProductFamilyID = id, Position = position } };
        }

        /// <summary>
        /// The catalogue and store settings served per store id.
        /// </summary>
        private readonly Dictionary<string, object> Catalogues = new Dictionary<string, object>();
        private readonly Dictionary<string, object> Stores = new Dictionary<string, object>();

        public CatalogueAndCartTests()
        {
            BackEnd.Routes["/api/query/GetProducts"] = (request, body) => (200, JsonConvert.SerializeObject(Catalogues[request.QueryString["storeID"]]));
            BackEnd.Routes["/api/query/GetStore"] = (request, body) => (200, JsonConvert.SerializeObject(Stores[request.QueryString["storeID"]]));
            Manager = new Manager("key", "secret", BackEnd.Address);
        }

        public void Dispose()
        {
            BackEnd.Dispose();
        }

        private StoreObject AddStore(long id, object catalogue, bool hasDailyMenus = false, bool stockManagement = false)
        {
            Stores[id.ToString()] = new { store = new { StoreID = id, HasDailyMenus = hasDailyMenus, StockManagement = stockManagement }, entity = new { Name = "Loja" } };
            Catalogues[id.ToString()] = catalogue;
            return Manager.GetStore(id);
        }

        [Fact]
        public void FamilyTreePutsGroupsThenDailyMenuThenFamilies()
        {
            var store = AddStore(7, new
            {
                Products = new[]
                {
                    Product(1, 10, 2, 3.5m, "Bifana"),
                    Product(2, 10, 1, 4m, "Prego"),
                    Product(3, null, 0, 2m, "Sopa", new { IsDailyProduct = true, DailyStartTime = "12:00:00" }),
                    Product(4, null, 0, 5m, "Salada", new { IsDailyProduct = true, DailyStartTime = "11:00:00" }),
                    Product(5, 20, 1, 6m, "Menu"),
                    Product(7, 10, 3, 1m, "Molho", new { ProductParentId = 1 })
                },
                ProductFamilies = new[] { Family(10, 5), Family(20, 6), Family(30, 1) },
                ProductGroups = new
                {
                    sectionProductGroups = new[] { new { ProductGroupID = 1, Name = "Promo" }, new { ProductGroupID = 2, Name = "Gone" }, new { ProductGroupID = 3, Name = "Top" } },
                    sectionProductGroupProducts = new[] { new { ProductGroupID = 1, ProductID = 1 }, new { ProductGroupID = 2, ProductID = 99 }, new { ProductGroupID = 3, ProductID = 5 } }
                }
            }, hasDailyMenus: true);

            var tree = Manager.GetProductFamilies(store);

            Assert.Equal(new long[] { 999999997, 999999999, 99999999, 10, 20 }, tree.Select(x => x.productFamily.ProductFamilyID));
            Assert.Equal(new[] { -20002, -20000, -10000, 5, 6 }, tree.Select(x => x.productFamily.Position));
            Assert.Equal("Promo", tree[1].productFamilyTranslation.Name);
            Assert.Equal(new long[] { 5 }, tree[0].AllProducts.Select(x => x.product.ProductID));
            Assert.Equal(new long[] { 4, 3 }, tree[2].AllProducts.Select(x => x.product.ProductID));
            Assert.Equal(new[] { 1, 2 }, tree[2].AllProducts.Select(x => x.product.Position));
            Assert.Equal(new long[] { 2, 1 }, tree[3].AllProducts.Select(x => x.product.ProductID));
        }

        [Fact]
        public void ExclusionFiltersDropProductsByDeliveryDayDateTimeAndAvailability()
        {
            var now = DateTime.Now.TimeOfDay;
            var window = now.Add(TimeSpan.FromHours(12));
            var outside = new TimeSpan(window.Hours, window.Minutes, 0).ToString();
            var store = AddStore(8, new
            {
                Products = new[]
                {
                    Product(1, 10, 1, 1m, "Delivery excluded"),
                    Product(2, 10, 2, 1m, "Day excluded"),
                    Product(3, 10, 3, 1m, "Not yet on sale", new { StartDate = DateTime.Today.AddDays(1) }),
                    Product(4, 10, 4, 1m, "Sale ended", new { EndDate = DateTime.Today.AddDays(-1) }),
                    Product(5, 10, 5, 1m, "Unavailable"),
                    Product(6, 10, 6, 1m, "Kept", new { StartDate = DateTime.Today, EndDate = DateTime.Today }),
                    Product(8, 10, 8, 1m, "Other delivery type")
                }.Select(JObject.FromObject).Append(JObject.FromObject(new
                {
                    product = new { ProductID = 9, ProductFamilyID = 10, Price = 1m },
                    ProductDailyTypeProducts = new[] { new { StartTime = outside, EndTime = outside } }
                })),
                ProductFamilies = new[] { Family(10, 1) },
                ProductExclusionsDelivery = new[] { new { DeliveryTypeID = 2, ProductID = 1 }, new { DeliveryTypeID = 3, ProductID = 8 } },
                ProductExclusionsDay = new[] { new { DayOfWeek = (int)DateTime.Now.DayOfWeek, ProductID = 2 }, new { DayOfWeek = ((int)DateTime.Now.DayOfWeek + 1) % 7, ProductID = 6 } }
            });
            Manager.AddUpdateDataProduct(8, new Manager.UpdateData() { Product = 5, StoreAvailable = false });
            var products = Manager.GetProducts(store);

            Assert.Equal(new long[] { 5, 6, 8 }, Manager.GetFiterExclusionsProducts(8, products, deliveryType: 2).Select(x => x.product.ProductID));
            Assert.Equal(new long[] { 6, 8 }, Manager.GetFiterExclusionsProducts(8, products, deliveryType: 2, filterAvailable: true).Select(x => x.product.ProductID));
            Assert.Equal(new long[] { 1, 5, 6, 8 }, Manager.GetFiterExclusionsProducts(8, products).Select(x => x.product.ProductID));
        }

        /// <summary>
        /// Store 9: a menu (5) whose first level offers Bifana (1) or Prego (2) and whose second
        /// level offers only water (6, one unit in stock); Prego allows two per order; Bifana has an
        /// extra cheese (8).
        /// </summary>
        private Cart CartOfStore9()
        {
            AddStore(9, new
            {
                Products = new[]
                {
                    Product(1, 10, 1, 3.5m, "Bifana"),
                    Product(2, 10, 2, 4m, "Prego", new { MaxQuantityPerRequest = 2 }),
                    Product(5, 20, 1, 6m, "Menu"),
                    Product(8, null, 0, 0.5m, "Queijo")
                }.Select(JObject.FromObject).Append(JObject.FromObject(new
                {
                    product = new { ProductID = 6, ProductFamilyID = 20, Price = 1m },
                    productStore = new { ProductID = 6, Stock = 1, StockID = 6 },
                    productTranslation = new { Name = "Água" }
                })),
                ProductFamilies = new[] { Family(10, 1), Family(20, 2) },
                ProductIngredients = new[] { new { ProductID = 1, ProductIngredientID = 8, Type = 2, MaxQuantity = 2 } }
            }, stockManagement: true);
            BackEnd.Routes["/api/query/GetProductMenu"] = (request, body) => (200, request.QueryString["productID"] == "5" ? "{\"ProductMenuID\":50,\"ProductID\":5}" : "");
            BackEnd.Answer("/api/query/GetProductMenuByID", "{\"ProductMenuID\":50,\"ProductID\":5}");
            var menuProducts = new[] { new { ProductMenuID = 50, ProductID = 1, Level = 0 }, new { ProductMenuID = 50, ProductID = 2, Level = 0 }, new { ProductMenuID = 50, ProductID = 6, Level = 1 } };
            BackEnd.Answer("/api/query/GetProductMenuProducts", JsonConvert.SerializeObject(menuProducts));
            BackEnd.Routes["/api/query/GetProductMenuProductsByProduct"] = (request, body) => (200, JsonConvert.SerializeObject(menuProducts
                .Where(x => x.ProductID.ToString() == request.QueryString["productID"] && x.Level.ToString() == request.QueryString["level"])));
            Manager.CreateCart(9);
            return Manager.CurrentCart;
        }

        private SectionProductObject Product9(long id)
        {
            return Manager.GetProduct(Manager.GetStore(9), id);
        }

        [Fact]
        public void AddBuildsMenusMergesLinesAndPricesExtras()
        {
            var cart = CartOfStore9();

            var menu = cart.Add(Product9(5), 1, out List<SectionProductObject> choices, out string levelDescription);
            Assert.Equal(new long[] { 1, 2 }, choices.Select(x => x.product.ProductID));
            cart.Add(Product9(2));
            var bifana = cart.Add(Product9(1), 1, groupLines: true);
            cart.Add(Product9(1), 1, groupLines: true);
            var cheese = new SectionProductIngredient() { ProductIngredientID = 8, quantity = 1 };
            var withCheese = cart.Add(Product9(1), 1, ingredients: new List<SectionProductIngredient>() { cheese }, groupLines: true);

            Assert.Equal(new long[] { 5, 2, 6, 1, 1 }, cart.Lines.Select(x => x.Product.product.ProductID));
            Assert.Equal(new int?[] { null, menu.Id, menu.Id, null, null }, cart.Lines.Select(x => x.ParentId));
            Assert.Equal(new int?[] { 0, 0, 1 }, cart.Lines.Take(3).Select(x => x.MenuLevel));
            Assert.Equal(2, bifana.Quantity);
            Assert.Equal(4m, withCheese.UnitPrice);
            Assert.Equal(6m + 4m + 1m + 7m + 4m, cart.Total);
        }

        [Fact]
        public void AddRefusesProductsWithoutStockOrOverTheMaximum()
        {
            var cart = CartOfStore9();
            cart.Add(Product9(6));

            Assert.Null(cart.Add(Product9(6)));
            Assert.NotNull(cart.Add(Product9(2), 2));
            Assert.Null(cart.Add(Product9(2), 1));
            Assert.Equal(2, cart.Lines.Count);
        }

        [Fact]
        public void ValidateSendsTheOrderWithDecimalDotsAndKeepsTheDiscount()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("pt-PT");
            try
            {
                var cart = CartOfStore9();
                cart.Add(Product9(1), 3);
                cart.Add(Product9(2), 1, observations: "sem \"cebola\"");
                BackEnd.Answer("/api/transaction/lookup", "{\"DiscountValue\":2.5,\"LoyaltyToken\":\"T1\",\"Products\":[{\"ID\":0,\"DiscountLoyalty\":1.25}]}");

                Assert.Equal(Cart.ValidationResult.OK, cart.Validate(true));

                var body = BackEnd.Requests.Last(x => x.PathAndQuery.StartsWith("/api/transaction/lookup")).Body;
                var order = JObject.Parse(body);
                Assert.Equal(9, (long)order["StoreId"]);
                Assert.Contains("\"Value\":10.50,", body);
                Assert.Equal(new[] { 10.5m, 4m }, order["Products"].Select(x => (decimal)x["Value"]));
                Assert.Equal("sem \"cebola\"", (string)order["Products"][1]["Observations"]);
                Assert.Equal(14.5m, cart.Total);
                Assert.Equal(12m, cart.TotalWithDiscount);
                Assert.Equal("T1", cart.LoyaltyToken);
                Assert.Equal(1.25m, cart.Lines[0].LineLoyaltyDiscountValue);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
