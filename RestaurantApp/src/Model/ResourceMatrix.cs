using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    /// <summary>
    /// One bookable cell of a zone's grid, at a row and column counted from 0.
    /// </summary>
    public class ResourceMatrix
    {
        public long ResourceMatrixID { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }

        /// <summary>
        /// The zone's cells free in a period between two dates, laid out as [row, column] in
        /// Height x Width, or as [column, row] when inverted. Null on failure.
        /// </summary>
        public static ResourceMatrix[,] Get(Manager manager, long storeID, ResourceZone zone, DateTime begin, DateTime end, ResourcePeriod period, bool invertedMatrix, bool forStoreOnly)
        {
            string request = "api/resource/GetResourceMatrix?storeId=" + storeID + "&zoneId=" + zone.ResourceZoneID + "&start=" + begin.ToString("yyyy-MM-dd") + "&end=" + end.ToString("yyyy-MM-dd") + "&forStoreOnly=" + forStoreOnly;
            if (period != null)
                request += "&periodId=" + period.ResourcePeriodID;

            List<ResourceMatrix> cells = Request(manager, request, "Get");
            if (cells == null)
                return null;

            var matrix = invertedMatrix ? new ResourceMatrix[zone.Width, zone.Height] : new ResourceMatrix[zone.Height, zone.Width];
            foreach (var cell in cells)
            {
                // Cells outside the zone's grid are left out.
                if (cell.Row < 0 || cell.Row >= zone.Height || cell.Column < 0 || cell.Column >= zone.Width)
                    continue;
                if (invertedMatrix)
                    matrix[cell.Column, cell.Row] = cell;
                else
                    matrix[cell.Row, cell.Column] = cell;
            }
            return matrix;
        }

        /// <summary>
        /// The zone's cells free between two dates; null on failure.
        /// </summary>
        public static List<ResourceMatrix> Get(Manager manager, long storeID, ResourceZone zone, DateTime startDate, DateTime endDate, bool forStoreOnly)
        {
            string request = "api/resource/GetResourceMatrix?storeId=" + storeID + "&zoneId=" + zone.ResourceZoneID + "&start=" + startDate.ToString("yyyy-MM-dd") + "&end=" + endDate.ToString("yyyy-MM-dd") + "&forStoreOnly=" + forStoreOnly;
            return Request(manager, request, "Get");
        }

        /// <summary>
        /// The zone's cells of a resource type free in a period during a month; null on failure.
        /// </summary>
        public static List<ResourceMatrix> Get(Manager manager, long storeID, ResourceZone zone, ResourcePeriod period, ResourceType resourceType, int month)
        {
            string request = "api/resource/GetResourceMatrixByMonth?storeId=" + storeID + "&zoneId=" + zone.ResourceZoneID + "&periodId=" + period?.ResourcePeriodID + "&resourceTypeId=" + resourceType?.ResourceTypeID + "&month=" + month;
            return Request(manager, request, "GetByMonth");
        }

        private static List<ResourceMatrix> Request(Manager manager, string request, string method)
        {
            try
            {
                return Utils.Deserialize<List<ResourceMatrix>>(manager.http.getRestResponse(request)) ?? new List<ResourceMatrix>();
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "ResourceMatrix->" + method);
                return null;
            }
        }
    }
}
