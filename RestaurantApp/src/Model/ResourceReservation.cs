/*
 * Describes a client's reservation at a store and wraps the reservation endpoints of the REST API
 * behind static methods. Each method builds a relative request path with query parameters and
 * sends it through manager.http. It then either deserializes the JSON reply or treats a call that
 * didn't throw as success. Failures are caught, logged with the method's name as source, and
 * turned into null or false, so callers must check the return value instead of catching
 * exceptions. The date fields arrive as text and are parsed on demand by the Obj properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RestaurantApp.Model
{
    public class ResourceReservation
    {
        public long ResourceReservationID { get; set; }
        public string MinDate { get; set; }
        public string MaxDate { get; set; }

        /// <summary>
        /// Parsed afresh on every read with DateTime.Parse under the current culture, so it throws
        /// if MinDate is null or not a date string; MaxDateObj behaves the same way with MaxDate.
        /// </summary>
        public DateTime MinDateObj
        {
            get
            {
                return DateTime.Parse(MinDate);
            }
        }
        public DateTime MaxDateObj
        {
            get
            {
                return DateTime.Parse(MaxDate);
            }
        }

        public double Total { get; set; }
        public long StoreID { get; set; }
        public string StoreImage { get; set; }
        public string StoreName { get; set; }
        public List<ResourceReservationDetail> Details { get; set; }



        /// <summary>
        /// RestaurantApp API call GetClientReservations(DateTime? since = null)
        /// </summary>
        public static List<ResourceReservation> GetClientReservations(Manager manager, DateTime? sinceDate = null)
        {
            // An empty list means the server sent no reservations, while null means the call or
            // deserialization failed, so callers can tell the two apart.
            var result = new List<ResourceReservation>();
            string request = "api/resource/GetClientReservations";
            if (sinceDate != null)
                request += "?start=" + sinceDate.Value.ToString("s");
            try
            {
                string json = manager.http.getRestResponse(request);
                // try..catch because result json (object array) can return empty
                if (json == "[]")
                    return result;
                return Utils.Deserialize<List<ResourceReservation>>(json);
            } catch (Exception ex)
            {
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "ResourceReservation->GetClientReservations");
                return null;
            }
        }


        /// <summary>
        /// RestaurantApp API call GetReservation(long resourceReservationID)
        /// </summary>
        public static ResourceReservation GetResourceReservation(Manager manager, long resourceReservationID)
        {
            // The endpoint answers with a JSON array even for a single ID, so the reply is read as
            // a list and its first element taken; an empty array and any failure both yield null.
            string request = "api/resource/GetReservation?resourceReservationID=" + resourceReservationID;
            try
            {
                string json = manager.http.getRestResponse(request);
                // try..catch because result json (object array) can return empty
                if (json == "[]")
                    return null;
                var reservations = Utils.Deserialize<List<ResourceReservation>>(json);
                return reservations.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "ResourceReservation->GetResourceReservation");
                return null;
            }
        }


        /// <summary>
        /// RestaurantApp API call GetPendingReservations(long storeId, long zoneId, DateTime date)
        /// </summary>
        public static List<PendingReservation> GetPendingReservations(Manager manager, DateTime date, long storeId, long zoneId)
        {
            var result = new List<PendingReservation>();
            // Only the calendar day is sent, formatted yyyy-MM-dd, so the time part of date is
            // dropped; the empty-list versus null contract matches GetClientReservations.
            string request = "api/resource/GetPendingReservations?storeId=" + storeId + "&zoneId=" + zoneId + "&date=" + date.ToString("yyyy-MM-dd");
            try
            {
                string json = manager.http.getRestResponse(request);
                // try..catch because result json (object array) can return empty
                if (json == "[]")
                    return result;
                return Utils.Deserialize<List<PendingReservation>>(json);
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "ResourceReservation->GetPendingReservations");
                return null;
            }
        }


        /// <summary>
        /// RestaurantApp API call ConfirmResourceReservation(long resourceReservationID)
        /// </summary>
        /// <returns>Success as boolean</returns>
        public static bool ConfirmResourceReservation(Manager manager, long resourceReservationID)
        {
            // Sent as a POST with no body and the ID only in the query string; the response is
            // discarded, so true means only that postRestResponse returned without throwing.
            string request = "api/resource/ConfirmResourceReservation?resourceReservationID=" + resourceReservationID;
            try
            {
                manager.http.postRestResponse(request, null, false);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "ResourceReservation->ConfirmResourceReservation");
                return false;
            }
        }


        /// <summary>
        /// RestaurantApp API call CancelResourceReservation(long resourceReservationID)
        /// </summary>
        /// <returns>Success as boolean</returns>
        public static bool CancelResourceReservation(Manager manager, long resourceReservationID)
        {
            // Same contract as ConfirmResourceReservation: no body, response ignored, and false
            // only when an exception was caught and logged.
            string request = "api/resource/CancelResourceReservation?resourceReservationID=" + resourceReservationID;
            try
            {
                manager.http.postRestResponse(request, null, false);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "ResourceReservation->CancelResourceReservation");
                return false;
            }
        }


        /// <summary>
        /// RestaurantApp API call GetDashboard instead of GetReservationsDashboard
        /// </summary>
        public static ResourceDashboard GetDashboard(Manager manager, long zoneId, DateTime begin, DateTime end)
        {
            // The request goes to the GetReservationsDashboard endpoint with both bounds as
            // date-only yyyy-MM-dd strings. The reply is a single object, so there is no
            // empty-array check, and any transport or parse failure returns null.
            string request = "api/resource/GetReservationsDashboard?zoneId=" + zoneId + "&start=" + begin.ToString("yyyy-MM-dd") + "&end=" + end.ToString("yyyy-MM-dd");
            try
            {
                return Utils.Deserialize<ResourceDashboard>(manager.http.getRestResponse(request));
            }
            catch (Exception ex)
            {
                Logging.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message, "ResourceReservation->GetDashboard");
                return null;
            }
        }

    }
}
