/*
 * Describes an area of a store holding resources, laid out as a grid of Width columns and Height
 * rows, and loads a store's zones with their cells filled. Zones come from the store's cached
 * list, which is loaded with store.Update(true) the first time it is null. The three Get overloads
 * differ only in which ResourceMatrix.Get they call. One fills the two-dimensional Matrix for a
 * date range and period, and the other two fill the flat MatrixList, either for a date range or
 * for a period, type and month.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RestaurantApp.Model
{
    public class ResourceZone : GenericObject
    {

        public long ResourceZoneID { get; set; }
        public long StoreID { get; set; }
        public int Width { get; set; } // number of columns
        public int Height { get; set; } // number of rows

        public bool AcceptsOverlay { get; set; }

        public string ImagePath { get; set; }
        public string Name { get; set; }

        public ResourceMatrix[,] Matrix { get; set; }

        public List<ResourceMatrix> MatrixList { get; set; }


        public event EventHandler MatrixChanged;

        /// <summary>
        /// Raises MatrixChanged with a null sender; because the method is internal, only code in
        /// this assembly can trigger it.
        /// </summary>
        internal void OnMatrixChanged(EventArgs eventArgs)
        {
            MatrixChanged?.Invoke(null, eventArgs);
        }

        public static List<ResourceZone> GetZones(StoreObject store)
        {
            // If Update still leaves ResourcesZone null, GetZones returns null and every Get
            // overload returns null too.
            if (store.ResourcesZone == null)
                store.Update(true);

            return store.ResourcesZone;
        }

        public static ResourceZone GetZone(StoreObject store)
        {
            if (store.ResourcesZone == null)
                store.Update(true);

            return store.ResourcesZone.FirstOrDefault();
        }


        public static List<ResourceZone> Get(Manager manager, long storeID, DateTime begin, DateTime end, ResourcePeriod period, bool invertedMatrix = false, bool forStoreOnly = false)
        {
            var zones = GetZones(manager.GetStore(storeID));
            if (zones == null)
                return null;
            foreach (var z in zones)
            {
                // Each zone in the list gets its Matrix replaced, so a later call overwrites the
                // cells set by an earlier one.
                z.Matrix = ResourceMatrix.Get(manager, storeID, z, begin, end, period, invertedMatrix, forStoreOnly);
            }
            return zones;

        }


        public static List<ResourceZone> Get(Manager manager, long storeID, DateTime startDate, DateTime endDate, bool forStoreOnly = false)
        {
            var zones = GetZones(manager.GetStore(storeID));
            if (zones == null)
                return null;
            foreach (var z in zones)
            {
                z.MatrixList = ResourceMatrix.Get(manager, storeID, z, startDate, endDate, forStoreOnly);
            }
            return zones;

        }

        public static List<ResourceZone> Get(Manager manager, long storeID, ResourcePeriod period, ResourceType resourceType, int month)
        {
            var zones = GetZones(manager.GetStore(storeID));
            if (zones == null)
                return null;
            foreach (var z in zones)
            {
                z.MatrixList = ResourceMatrix.Get(manager, storeID, z, period, resourceType, month);
            }
            return zones;
        }
    }
}
