/*
 * Describes one line of a reservation, tied to a matrix cell and a period, and wraps the per-line
 * endpoints of the REST API. Each static method builds a query-string request and sends it through
 * manager.http. Errors are logged and turned into null or false. The fetch method returns a
 * NewReservationDetail rather than this type. The datetime strings are parsed lazily by the Obj
 * properties.
 */
using Logging;
using System;
using System.Diagnostics;

namespace RestaurantApp.Model
{
    public class ResourceReservationDetail
    {
        public long ResourceReservationDetailID { get; set; }
        public long ResourceReservationID { get; set; }
        public long ResourceMatrixID { get; set; }
        public long ResourcePeriodID { get; set; }
        public string StartingDateTime { get; set; }
        public string EndingDateTime { get; set; }

        /// <summary>
        /// Parses StartingDateTime on each read and throws if the text is null or not a date;
        /// EndingDateTimeObj behaves the same way with EndingDateTime.
        /// </summary>
        public DateTime StartingDateTimeObj
        {
            get
            {
                return DateTime.Parse(StartingDateTime);
            }
        }

        public DateTime EndingDateTimeObj
        {
            get
            {
                return DateTime.Parse(EndingDateTime);
            }
        }

        public int StatusID { get; set; }
        public Decimal Value { get; set; }
        public String MatrixLabel { get; set; }
        public String PeriodName { get; set; }
        public long ResourceTypeID { get; set; }
        public String ResourceTypeName { get; set; }
        public ResourceType.TypeEnum Type { get; set; }
        public String ClientName { get; set; }



        public static NewReservationDetail GetReservationDetail(Manager manager,long resourceReservationDetailID)
        {
            string request = "api/resource/GetReservationDetail?resourceReservationDetailID=" + resourceReservationDetailID;
            try
            {
                var json = manager.http.getRestResponse(request);
                // Deserialized straight from the reply with no empty-array check, because this
                // endpoint returns one object; any exception yields null.
                return Utils.Deserialize<NewReservationDetail>(json);
                
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "ResourceReservationDetail->GetReservationDetail");
                return null;
            }
        }


        public static bool CancelResourceReservationDetail(Manager manager, long resourceReservationDetailID)
        {
            string request = "api/resource/CancelResourceReservationDetail?resourceReservationDetailID=" + resourceReservationDetailID;
            try
            {
                // Success only means the POST didn't throw; the response body is never inspected.
                manager.http.postRestResponse(request, null, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "ResourceReservationDetail->CancelResourceReservationDetail");
                return false;
            }
        }
        public static bool ChangeResourceReservationDetail(Manager manager, long resourceReservationDetailID, long resourceMatrixId)
        {
            // Both the detail ID and the target resourceMatrixId go in the query string; the POST
            // has no body and, as with cancel, false means an exception was caught and logged.
            string request = "api/resource/ChangeResourceReservationDetail?resourceReservationDetailID=" + resourceReservationDetailID+"&resourceMatrixId="+resourceMatrixId;
            try
            {
                manager.http.postRestResponse(request, null, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "ResourceReservationDetail->ChangeResourceReservationDetail");
                return false;
            }
        }
    }
}
