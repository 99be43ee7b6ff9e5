// Stand-in for the booking middleware's catalogue and store information paths (api/query/...,
// api/store/..., api/cms/..., api/axis/get, api/employee/...), answered from the catalogue rows of
// MiddlewareState. A path of one store answers 404 for a store that is not there.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;

namespace Backend
{
    public static partial class MiddlewareApi
    {
        private static void MapCatalogue(WebApplication app, MiddlewareState state)
        {
            // OfStore: a path of the store named by the query value name, answered from its id.
            void Query(string path, Func<HttpRequest, IResult> answer) => app.MapGet(path, (HttpRequest r) => App(state, r, () => answer(r)));
            void OfStore(string path, string name, Func<HttpRequest, long, object> answer) =>
                Query(path, r => state.Store(Id(r, name)) == null ? Results.NotFound() : BackendServer.Json(answer(r, Id(r, name))));
            IResult Found(JObject row) => row == null ? BackendServer.Json(null) : BackendServer.Json(new { ProductMenuID = (long)row["ProductMenuID"], ProductID = (long)row["ProductID"] });

            // Catalogue
            Query("api/query/GetLanguages", r => BackendServer.Json(state.Languages));
            OfStore("api/query/GetProducts", "storeID", (r, id) => state.ProductsResult(id, Language(r, "languageid"), Flag(r, "publishedFamiliesOnly", true), DateTime.Now));
            Query("api/query/GetProductMenu", r => Found(MiddlewareState.OfStore(state.Menus, Id(r, "storeID")).FirstOrDefault(m => (long)m["ProductID"] == Id(r, "productID"))));
            Query("api/query/GetProductMenuByID", r => Found(MiddlewareState.OfStore(state.Menus, Id(r, "storeID")).FirstOrDefault(m => (long)m["ProductMenuID"] == Id(r, "productMenuID"))));
            Query("api/query/GetProductMenuProducts", r => BackendServer.Json(MiddlewareState.OfStore(state.Menus, Id(r, "storeID")).Where(m => (long)m["ProductMenuID"] == Id(r, "productMenuID"))
                .SelectMany(m => m["Products"].Select(p => new { ProductMenuID = (long)m["ProductMenuID"], ProductID = (long)p["ProductID"], Level = (int)p["Level"] }))));
            Query("api/query/GetProductMenuProductsByProduct", r => BackendServer.Json(MiddlewareState.OfStore(state.Menus, Id(r, "storeID"))
                .SelectMany(m => m["Products"].Select(p => new { ProductMenuID = (long)m["ProductMenuID"], ProductID = (long)p["ProductID"], Level = (int)p["Level"] }))
                .Where(p => p.ProductID == Id(r, "productID") && p.Level.ToString() == r.Query["level"])));
            Query("api/query/GetProductSuggestions", r => BackendServer.Json(MiddlewareState.OfStore(state.Suggestions, Id(r, "storeID"))
                .Where(s => (long)s["ProductID"] == Id(r, "productID") && !(Flag(r, "excludedFreeQuantity", false) && (bool?)s["FreeQuantity"] == true))
                .Select(s => new { ProductID = (long)s["ProductID"], ProductSuggestionID = (long)s["ProductSuggestionID"] })));
            Query("api/query/GetProductsTemplates", r =>
            {
                var ids = (V(r.Query["productTemplateIDs"]) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return BackendServer.Json(state.Templates.Where(t => ids.Contains((string)t["ProductTemplateID"]))
                    .Select(t => new { ProductTemplateID = (long)t["ProductTemplateID"], ProductID = (long)t["ProductID"], Excluded = (bool?)t["Excluded"] == true }));
            });
            OfStore("api/query/GetProductStoreTags", "storeID", (r, id) => MiddlewareState.OfStore(state.StoreTags, id));
            Query("api/query/GetProductHighlights", r =>
            {
                var moment = DateTime.TryParseExact(r.Query["dateTime"], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : DateTime.Now;
                return BackendServer.Json(state.HighlightsAt(Language(r, "languageID"), moment, V(r.Query["storeID"]) == null ? null : (long?)Id(r, "storeID")));
            });

            // Stock
            OfStore("api/store/GetStoreAvailableStock", "storeId", (r, id) => state.StockOf(MiddlewareState.OfStore(state.Stock, id)));
            OfStore("api/store/GetProductionTableStock", "storeId", (r, id) => state.StockOf(MiddlewareState.OfStore(state.ProductionStock, id)
                .Where(s => (long)s["ProductionTableID"] == Id(r, "productionTableId"))));
            OfStore("api/store/GetStoreDailyStock", "storeId", (r, id) => MiddlewareState.OfStore(state.DailyStock, id)
                .Where(s => ((int?)s["DayOfWeek"] ?? (int)DateTime.Today.DayOfWeek) == (int)DateTime.Today.DayOfWeek)
                .Select(s => new { ProductID = (long)s["ProductID"], Stock = (decimal)s["Stock"] }));

            // Store information
            Query("api/query/GetInit", r => BackendServer.Json(state.Init(
                double.TryParse(r.Query["curretnLat"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ? (double?)lat : null,
                double.TryParse(r.Query["curretnLon"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) ? (double?)lon : null,
                Language(r, "languageID"))));
            OfStore("api/query/GetAPIExternal", "storeID", (r, id) => MiddlewareState.OfStore(state.ExternalApis, id));
            OfStore("api/query/GetDeliverySlots", "storeID", (r, id) => MiddlewareState.OfStore(state.DeliverySlots, id)
                .SelectMany(s => s["Days"].Select(d => new { DeliverySlotTypeId = (long)s["DeliverySlotTypeId"], DayOfWeek = (int)d, StartTime = (string)s["StartTime"], EndTime = (string)s["EndTime"] })));
            OfStore("api/query/GetDeliverySlotsAvailable", "storeID", (r, id) => state.DeliverySlotsAvailable(id,
                decimal.TryParse(r.Query["total"], NumberStyles.Number, CultureInfo.InvariantCulture, out var total) ? total : 0, DateTime.Now));
            Query("api/query/businessdirectory", r => BackendServer.Json(state.BusinessDirectories.Select(b => new { BusinessDirectoryId = (long)b["BusinessDirectoryId"], Name = (string)b["Name"] })));
            Query("api/query/businessdirectorydepartment", r => BackendServer.Json(state.BusinessDirectories.Where(b => (long)b["BusinessDirectoryId"] == Id(r, "BusinessDirectoryId"))
                .SelectMany(b => b["Departments"].Select(d => new { BusinessDirectoryId = (long)b["BusinessDirectoryId"], Name = (string)d }))));
            Query("api/query/GetStagingConfigNotification", r => BackendServer.Json(state.StagingNotifications.Where(n => (DateTime)n["StartDate"] <= DateTime.Now && DateTime.Now <= (DateTime)n["EndDate"])));
            OfStore("api/axis/get", "storeID", (r, id) => MiddlewareState.OfStore(state.AxisOccupancy, id)
                .Select(a => new { StoreID = id, Axis = (string)a["Axis"], Occupancy = Math.Round((decimal)a["Occupied"] * 100 / (decimal)a["Capacity"], 1) }));
            app.MapPost("api/employee/Login", async (HttpRequest r) =>
            {
                // The credentials come in the form body.
                var form = await Form(r);
                return App(state, r, () =>
                {
                    var employee = state.Employees.FirstOrDefault(e => Same((string)e["Username"], V(form["username"])) && (string)e["Password"] == V(form["password"]));
                    if (employee == null)
                        return Error(MiddlewareState.WrongCredentials, 401);
                    var token = Guid.NewGuid().ToString("N");
                    state.EmployeeSessions[token] = employee;
                    return BackendServer.Json(new { access_token = token });
                });
            });
            Query("api/employee/GetStores", r => state.EmployeeSessions.TryGetValue(V(r.Headers["AccessToken"]) ?? "", out var employee)
                ? BackendServer.Json(state.StoreResult(employee["Stores"].Select(s => state.Store((long)s))))
                : Results.StatusCode(401));

            // Content and advertising
            Query("api/cms/get", r => BackendServer.Json(state.CmsGroups.Where(g => Id(r, "CmsGroup") == 0 || (long)g["CmsGroupID"] == Id(r, "CmsGroup"))
                .SelectMany(g => Cms(g, Language(r, "languageID"), Flag(r, "getCMSStores", false)))));
            Query("api/cms/getbygroupname", r => BackendServer.Json(state.CmsGroups.Where(g => V(r.Query["CmsGroupName"]) == null || Same((string)g["Name"], r.Query["CmsGroupName"]))
                .SelectMany(g => Cms(g, Language(r, "languageID"), false))));
            Query("api/query/GetAdvertising", r => BackendServer.Json(state.Advertising));
        }

        /// <summary>
        /// The group's pages in the language (the client's CmsBooking), with the group's stores when asked.
        /// </summary>
        private static object[] Cms(JObject group, int language, bool withStores)
        {
            return group["Items"].Where(i => (int)i["LanguageID"] == language)
                .Select(i => withStores
                    ? (object)new { CmsID = (long)i["CmsID"], CmsGroupID = (long)group["CmsGroupID"], Title = (string)i["Title"], Text = (string)i["Text"], Stores = group["Stores"] }
                    : new { CmsID = (long)i["CmsID"], CmsGroupID = (long)group["CmsGroupID"], Title = (string)i["Title"], Text = (string)i["Text"] })
                .ToArray();
        }
    }
}
