using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestaurantApp;
using RestaurantApp.Model;
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace RestaurantApp.Tests
{
    public class CatalogueAndCartTests : IDisposable
    {
        private readonly FakeBackEnd BackEnd = new FakeBackEnd();
        private readonly Manager Manager;

        public CatalogueAndCartTests()
        {
            BackEnd.Answer("/api/query/GetStore", "{\"store\":{\"StoreID\":9},\"entity\":{\"Name\":\"Loja\"}}");
            BackEnd.Answer("/api/query/GetProducts", JsonConvert.SerializeObject(new
            {
                Products = new[]
                {
                    new { product = new { ProductID = 1, ProductFamilyID = 10, Price = 3.5m }, productTranslation = new { Name = "Bifana" } },
                    new { product = new { ProductID = 2, ProductFamilyID = 10, Price = 4m }, productTranslation = new { Name = "Prego" } }
                },
                ProductFamilies = new[] { new { productFamily = new { ProductFamilyID = 10, Position = 1 } } }
            }));
            Manager = new Manager("key", "secret", BackEnd.Address);
        }

        public void Dispose()
        {
            BackEnd.Dispose();
        }

        /// <summary>
        /// A cart of store 9, which sells Bifana (1) and Prego (2).
        /// </summary>
        private Cart CartOfStore9()
        {
            Manager.CreateCart(9);
            return Manager.CurrentCart;
        }

        private SectionProductObject Product9(long id)
        {
            return Manager.GetProduct(Manager.GetStore(9), id);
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
