using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A store of the booking middleware: its settings, entity, opening hours, characteristics and bookable resources.
    /// </summary>
    public class StoreObject
    {
        /// <summary>
        /// The store's own settings.
        /// </summary>
        public class Store
        {
            public long StoreID { get; set; }
            public long? BrandID { get; set; }
            public long? CompanyID { get; set; }
            public long? ShoppingID { get; set; }
            public string CultureInfo { get; set; }
            public bool? StockManagement { get; set; }
            public bool WinRestIntegration { get; set; }
            public int? LoyaltySystem { get; set; }
            public bool HasDailyMenus { get; set; }
        }

        /// <summary>
        /// The entity the store belongs to.
        /// </summary>
        public class Entity
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// One opening period on a day of the week (0 = Sunday); a closing time not after the opening time runs past midnight.
        /// </summary>
        public class BusinessHour
        {
            public int DayOfWeek { get; set; }
            public TimeSpan OpeningTime { get; set; }
            public TimeSpan ClosingTime { get; set; }
        }

        /// <summary>
        /// A characteristic of a store, as sent beside a store list.
        /// </summary>
        public class Characteristic
        {
            public long StoreID { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Offers a resource type of the store for a period, at a price.
        /// </summary>
        public class ResourceTypePeriod
        {
            public long ResourceTypeID { get; set; }
            public long ResourcePeriodID { get; set; }
            public decimal Price { get; set; }
        }

        internal Manager manager { get; set; }

        /// <summary>
        /// True once the store's full record (with its resources) has been fetched.
        /// </summary>
        private bool loaded;

        public Store store { get; set; }
        public Entity entity { get; set; }
        public List<BusinessHour> BusinessHours { get; set; }
        public List<Characteristic> Characteristics { get; set; }
        public List<ResourceTypeImage> ResourcesTypeImage { get; set; }
        public List<ResourcePeriod> ResourcesPeriod { get; set; }
        public List<ResourceTypePeriod> StoreResourcesType { get; set; }
        public List<ResourceType> ResourcesType { get; set; }
        public List<ResourceZone> ResourcesZone { get; set; }

        /// <summary>
        /// Whether the store is open at the given date and time. A store without opening hours is
        /// always open.
        /// </summary>
        public bool isOpenOnDate(DateTime date)
        {
            if (BusinessHours == null || BusinessHours.Count == 0)
                return true;

            int day = (int)date.DayOfWeek;
            int previousDay = (day + 6) % 7;
            TimeSpan time = date.TimeOfDay;

            return BusinessHours.Any(x =>
                (x.DayOfWeek == day && time >= x.OpeningTime && (x.ClosingTime <= x.OpeningTime || time < x.ClosingTime)) ||
                (x.DayOfWeek == previousDay && x.ClosingTime <= x.OpeningTime && time < x.ClosingTime));
        }

        /// <summary>
        /// Fetches the store's full record into this instance, so cached references stay valid.
        /// Without refresh nothing is fetched once the record is loaded.
        /// </summary>
        public void Update(bool refresh)
        {
            if (manager == null || store == null || (loaded && !refresh))
                return;

            try
            {
                var fresh = Fetch(manager, store.StoreID);
                if (fresh == null)
                    return;

                store = fresh.store;
                entity = fresh.entity;
                BusinessHours = fresh.BusinessHours;
                Characteristics = fresh.Characteristics ?? Characteristics;
                ResourcesTypeImage = fresh.ResourcesTypeImage;
                ResourcesPeriod = fresh.ResourcesPeriod;
                StoreResourcesType = fresh.StoreResourcesType;
                ResourcesType = fresh.ResourcesType;
                ResourcesZone = fresh.ResourcesZone;
                loaded = true;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "StoreObject->Update");
            }
        }

        /// <summary>
        /// The store from the manager's cache, fetched when missing; refresh fetches it again into
        /// the cached instance. Null when it cannot be fetched.
        /// </summary>
        public static StoreObject GetStore(Manager manager, long storeID, bool refresh)
        {
            try
            {
                StoreObject store;
                if (manager._STORES_.TryGetValue(storeID, out store) && store != null)
                {
                    store.manager = manager;
                    store.Update(refresh);
                    return store;
                }

                store = Fetch(manager, storeID);
                if (store == null)
                    return null;

                store.loaded = true;
                manager._STORES_[storeID] = store;
                return store;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "StoreObject->GetStore");
                return null;
            }
        }

        /// <summary>
        /// Every store, put in the manager's cache. Without refresh a store already cached is
        /// kept as it is. Null on failure.
        /// </summary>
        public static List<StoreObject> GetAllStores(Manager manager, bool refresh)
        {
            try
            {
                var result = Utils.Deserialize<StoreResult>(manager.http.getRestResponse($"api/query/GetStores?languageID={LanguageID(manager)}"));
                var stores = Convert(manager, result, false);

                for (int i = 0; i < stores.Count; i++)
                {
                    if (!refresh && manager._STORES_.TryGetValue(stores[i].store.StoreID, out var cached) && cached != null)
                        stores[i] = cached;
                    else
                        manager._STORES_[stores[i].store.StoreID] = stores[i];
                }

                return stores;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "StoreObject->GetAllStores");
                return null;
            }
        }

        /// <summary>
        /// The stores of a shopping centre.
        /// </summary>
        public static async Task<List<StoreObject>> GetStoresShopping(Manager manager, long shoppingID)
        {
            var result = await manager.http.GetRestResponseAsync<StoreResult>($"api/query/GetStores?languageID={LanguageID(manager)}");

            return Convert(manager, result?.Stores, result?.Characteristic, null, null, shoppingID, false);
        }

        /// <summary>
        /// The stores the logged-in employee works for, put in the manager's cache. Null on failure.
        /// </summary>
        public static List<StoreObject> GetEmployeeStores(Manager manager)
        {
            try
            {
                var result = Utils.Deserialize<StoreResult>(manager.http.getRestResponse($"api/employee/GetStores?languageID={LanguageID(manager)}"));

                return Convert(manager, result, true);
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "StoreObject->GetEmployeeStores");
                return null;
            }
        }

        /// <summary>
        /// The stores of a store list answer; cache puts each in the manager's cache.
        /// </summary>
        public static List<StoreObject> Convert(Manager manager, StoreResult result, bool cache)
        {
            return Convert(manager, result?.Stores, result?.Characteristic, null, null, null, cache);
        }

        /// <summary>
        /// The stores with their characteristics attached, kept to the given brand, company and
        /// shopping centre when these are not null; cache puts each in the manager's cache
        /// (replacing the cached one).
        /// </summary>
        public static List<StoreObject> Convert(Manager manager, List<StoreObject> stores, List<Characteristic> characteristic, long? brandID, long? companyID, long? shoppingID, bool cache)
        {
            var result = (stores ?? new List<StoreObject>())
                .Where(x => x?.store != null)
                .Where(x => brandID == null || x.store.BrandID == brandID)
                .Where(x => companyID == null || x.store.CompanyID == companyID)
                .Where(x => shoppingID == null || x.store.ShoppingID == shoppingID)
                .ToList();

            foreach (var item in result)
            {
                item.manager = manager;
                if (characteristic != null)
                    item.Characteristics = characteristic.Where(x => x.StoreID == item.store.StoreID).ToList();

                if (cache)
                    manager._STORES_[item.store.StoreID] = item;
            }

            return result;
        }

        private static StoreObject Fetch(Manager manager, long storeID)
        {
            var store = Utils.Deserialize<StoreObject>(manager.http.getRestResponse($"api/query/GetStore?storeID={storeID}&languageID={LanguageID(manager)}"));
            if (store?.store == null)
                return null;

            store.manager = manager;
            return store;
        }

        private static int LanguageID(Manager manager)
        {
            return manager.CurrentLanguage?.LanguageID ?? 1;
        }
    }
}
