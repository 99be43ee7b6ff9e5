// Stand-in for the booking middleware's catalogue and store information: languages, shopping
// centres, each store's families and products (names per language, images, menus, ingredients,
// characteristics, upgrades, tags, exclusions, groups, suggestions), product templates, stock,
// highlights, CMS groups, advertising, delivery slots, business directories, external APIs,
// staging notifications, axis occupancy and employees. Rows are seeded from middleware-seed.json
// as JSON objects and kept in memory; every answer is built from them and the request.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    public partial class MiddlewareState
    {
        /// <summary>
        /// Keys of a product row that are the replacement's own, not fields of the client's SectionProduct.
        /// </summary>
        private static readonly string[] ProductRowKeys = { "Names", "Images", "Families", "DailyWindows", "DailyDays", "Suggested" };

        public List<JObject> Languages { get; set; } = new List<JObject>();
        public List<JObject> Shoppings { get; set; } = new List<JObject>();
        public List<JObject> Families { get; set; } = new List<JObject>();
        /// <summary>
        /// A store's products: the SectionProduct fields, Names per language id, Images, extra
        /// Families, DailyWindows, and for daily products the DailyDays they are served (every day
        /// when missing).
        /// </summary>
        public List<JObject> Products { get; set; } = new List<JObject>();
        public List<JObject> Menus { get; set; } = new List<JObject>();
        public List<JObject> Ingredients { get; set; } = new List<JObject>();
        public List<JObject> Characteristics { get; set; } = new List<JObject>();
        public List<JObject> Upgrades { get; set; } = new List<JObject>();
        public List<JObject> StoreTags { get; set; } = new List<JObject>();
        public List<JObject> DeliveryExclusions { get; set; } = new List<JObject>();
        public List<JObject> DayExclusions { get; set; } = new List<JObject>();
        public List<JObject> ProductGroups { get; set; } = new List<JObject>();
        public List<JObject> Suggestions { get; set; } = new List<JObject>();
        public List<JObject> Templates { get; set; } = new List<JObject>();
        public List<JObject> Stock { get; set; } = new List<JObject>();
        public List<JObject> ProductionStock { get; set; } = new List<JObject>();
        /// <summary>
        /// A product's stock for one day: on its DayOfWeek, or every day when missing.
        /// </summary>
        public List<JObject> DailyStock { get; set; } = new List<JObject>();
        public List<JObject> Highlights { get; set; } = new List<JObject>();
        public List<JObject> CmsGroups { get; set; } = new List<JObject>();
        public List<JObject> Advertising { get; set; } = new List<JObject>();
        public List<JObject> DeliverySlots { get; set; } = new List<JObject>();
        public List<JObject> BusinessDirectories { get; set; } = new List<JObject>();
        public List<JObject> ExternalApis { get; set; } = new List<JObject>();
        public List<JObject> StagingNotifications { get; set; } = new List<JObject>();
        public List<JObject> AxisOccupancy { get; set; } = new List<JObject>();
        public List<JObject> Employees { get; set; } = new List<JObject>();
        /// <summary>
        /// Employee of each access token handed out by the employee login.
        /// </summary>
        public Dictionary<string, JObject> EmployeeSessions { get; set; } = new Dictionary<string, JObject>();

        public static IEnumerable<JObject> OfStore(IEnumerable<JObject> rows, long storeId)
        {
            return rows.Where(r => (long?)r["StoreID"] == storeId);
        }

        private static long ProductId(JObject row) => (long)row["ProductID"];

        /// <summary>
        /// The row's name in the language, else in the first language it has.
        /// </summary>
        public static string Name(JObject row, int language)
        {
            var names = (JObject)row["Names"];
            return (string)(names?[language.ToString()] ?? names?.Properties().FirstOrDefault()?.Value);
        }

        /// <summary>
        /// Whether the row's window (StartDate, EndDate; open when missing) holds the moment.
        /// </summary>
        private static bool During(JObject row, DateTime moment)
        {
            return ((DateTime?)row["StartDate"] ?? DateTime.MinValue) <= moment && moment <= ((DateTime?)row["EndDate"] ?? DateTime.MaxValue);
        }

        /// <summary>
        /// A product row as the client's SectionProductObject, in the language: the product, its
        /// store data (stock where the store keeps it), translation, images, families and daily windows.
        /// </summary>
        public object ProductObject(JObject row, int language)
        {
            long storeId = (long)row["StoreID"], id = ProductId(row);
            var product = (JObject)row.DeepClone();
            foreach (var key in ProductRowKeys)
                product.Remove(key);
            var stock = OfStore(Stock, storeId).FirstOrDefault(s => ProductId(s) == id);
            return new
            {
                product,
                productStore = new { ProductID = id, StoreID = storeId, Stock = (decimal?)stock?["Stock"], StockID = stock == null ? null : (long?)id },
                productTranslation = new { Name = Name(row, language) },
                images = (row["Images"] ?? new JArray()).Select(i => new { ProductImagePath = (string)i }),
                ProductFamilies = (row["Families"] ?? new JArray()).Select(f => new { ProductFamilyID = (long)f }),
                ProductDailyTypeProducts = row["DailyWindows"] ?? new JArray()
            };
        }

        /// <summary>
        /// The store's catalogue (the client's ProductsResult) in the language on the day: the
        /// families (published only when asked), the products of those families, the daily products
        /// served that day and the products of no family, with groups, exclusions, characteristics,
        /// upgrades and ingredients.
        /// </summary>
        public object ProductsResult(long storeId, int language, bool publishedFamiliesOnly, DateTime day)
        {
            var families = OfStore(Families, storeId).Where(f => !publishedFamiliesOnly || (bool?)f["Published"] != false).ToList();
            var familyIds = families.Select(f => (long)f["ProductFamilyID"]).ToList();
            var products = OfStore(Products, storeId).Where(p => p["ProductFamilyID"] == null
                ? (bool?)p["IsDailyProduct"] != true || p["DailyDays"] == null || p["DailyDays"].Any(d => (int)d == (int)day.DayOfWeek)
                : familyIds.Contains((long)p["ProductFamilyID"])).ToList();
            var ids = products.Select(ProductId).ToList();
            var groups = OfStore(ProductGroups, storeId).ToList();
            return new
            {
                Products = products.Select(p => ProductObject(p, language)),
                ProductFamilies = families.Select(f => new
                {
                    productFamily = new { ProductFamilyID = (long)f["ProductFamilyID"], ProductFamilyParentID = (long?)f["ProductFamilyParentID"], ProdutionTableValidation = (long?)f["ProdutionTableValidation"], Position = (int)f["Position"], Image = (string)f["Image"] },
                    productFamilyTranslation = new { ProductFamilyID = (long)f["ProductFamilyID"], LanguageID = language, Name = Name(f, language), Description = Name(f, language) }
                }),
                ProductGroups = new
                {
                    sectionProductGroups = groups.Select(g => new { ProductGroupID = (long)g["ProductGroupID"], Name = (string)g["Name"], Image = (string)g["Image"] }),
                    sectionProductGroupProducts = groups.SelectMany(g => g["Products"].Select(p => new { ProductGroupID = (long)g["ProductGroupID"], ProductID = (long)p }))
                },
                ProductExclusionsDelivery = OfStore(DeliveryExclusions, storeId).Where(e => ids.Contains(ProductId(e))),
                ProductExclusionsDay = OfStore(DayExclusions, storeId).Where(e => ids.Contains(ProductId(e))),
                ProductCharacteristics = OfStore(Characteristics, storeId).Where(c => ids.Contains(ProductId(c))),
                ProductUpgrades = OfStore(Upgrades, storeId).Where(u => ids.Contains(ProductId(u))),
                ProductIngredients = OfStore(Ingredients, storeId).Where(i => ids.Contains(ProductId(i))).Select(i => new
                {
                    ProductID = ProductId(i),
                    ProductIngredientID = (long)i["ProductIngredientID"],
                    Ingredient = OfStore(Products, storeId).Where(p => ProductId(p) == (long)i["ProductIngredientID"]).Select(p => ProductObject(p, language)).FirstOrDefault(),
                    MaxQuantity = (int?)i["MaxQuantity"],
                    Type = (int)i["Type"],
                    GroupTag = (string)i["GroupTag"]
                })
            };
        }

        /// <summary>
        /// The store's product rows with their stock (the client's SectionProductStore).
        /// </summary>
        public IEnumerable<object> StockOf(IEnumerable<JObject> rows)
        {
            return rows.Select(s => new { ProductID = ProductId(s), StoreID = (long)s["StoreID"], Stock = (decimal)s["Stock"], AvailableStock = (decimal)s["Stock"] });
        }

        /// <summary>
        /// The products highlighted in the language (rows without one are for every language) at
        /// the moment, of one store or of all, in their order.
        /// </summary>
        public IEnumerable<object> HighlightsAt(int language, DateTime moment, long? storeId)
        {
            return Highlights.Where(h => ((int?)h["LanguageID"] ?? language) == language && During(h, moment) && (storeId == null || (long)h["StoreID"] == storeId))
                .OrderBy(h => (int)h["Position"]).Select(h => new { StoreID = (long)h["StoreID"], ProductID = ProductId(h) });
        }

        /// <summary>
        /// The store's delivery slots that start in the coming week after the moment and accept an
        /// order of the total.
        /// </summary>
        public IEnumerable<object> DeliverySlotsAvailable(long storeId, decimal total, DateTime moment)
        {
            return Enumerable.Range(0, 7).Select(n => moment.Date.AddDays(n)).SelectMany(date => OfStore(DeliverySlots, storeId)
                .Where(s => s["Days"].Any(d => (int)d == (int)date.DayOfWeek) && total >= (decimal)s["MinimumTotal"])
                .Select(s => new { DeliverySlotTypeId = (long)s["DeliverySlotTypeId"], StartDate = date + TimeSpan.Parse((string)s["StartTime"]), EndDate = date + TimeSpan.Parse((string)s["EndTime"]) }))
                .Where(s => s.StartDate > moment);
        }

        /// <summary>
        /// The start's data (the client's BaseDataResult): shopping centres, the stores nearest first
        /// when a position is given, the stores inside a shopping centre, the suggested products in
        /// the language and the languages.
        /// </summary>
        public object Init(double? latitude, double? longitude, int language)
        {
            double Distance(JObject s)
            {
                double lat = (double)s["store"]["Latitude"], lon = (double)s["store"]["Longitude"];
                double x = (lon - longitude.Value) * Math.Cos((lat + latitude.Value) / 2 * Math.PI / 180), y = lat - latitude.Value;
                return x * x + y * y;
            }
            var stores = latitude == null || longitude == null ? Stores : Stores.OrderBy(Distance).ToList();
            return new
            {
                Shoppings,
                NewStores = StoreResult(stores),
                StoresWithShadow = StoreResult(stores.Where(s => s["store"]["ShoppingID"].Type != JTokenType.Null)),
                SuggestedProducts = new { Products = Products.Where(p => (bool?)p["Suggested"] == true).Select(p => ProductObject(p, language)) },
                Languages
            };
        }
    }
}
