/*
 * Sends table reservations to the back end and reads or cancels them. Each call builds a REST path
 * for manager.http and turns every failure into a return value rather than an exception.
 * NewReservation serializes the Reservation properties themselves as the request body, so the
 * property names are the wire format. The short overload forwards with no order and no payment. A
 * refused booking is mapped onto ReservationResult from the ErrorCode in the error body, while the
 * list and cancel calls log and return null or false.
 */
using Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A table reservation at a store, optionally carrying an order to pay with it.
    /// </summary>
    public class Reservation
    {
        /// <summary>
        /// A refusal comes back as HTTP 400 with ErrorCode 1 or 2; any other failure is Error.
        /// </summary>
        public enum ReservationResult
        {
            /// <summary>
            /// The values are compared directly with the ErrorCode the back end returns, so 1 and 2
            /// must keep these numbers.
            /// </summary>
            OK = 0,
            ErrorStoreBusinessHour = 1,
            ErrorStoreAllowReservations = 2,
            Error = 3
        }

        public long ReservationID { get; set; }
        public long StoreID { get; set; }
        public string Name { get; set; }
        public DateTime Date { get; set; }
        public short People { get; set; }
        public string Notes { get; set; }
        public string PhoneNumber { get; set; }

        public static ReservationResult NewReservation(Manager manager, StoreObject store, string name, DateTime date, short people, string notes, string phone)
        {
            // Attaches no order (orderJson null) and sets pay to false, so only the booking is
            // made, and all out values are discarded.
            return NewReservation(manager, store, name, date, people, notes, null, false, out _, out _, out _, phone, out _);
        }

        /// <summary>
        /// Books a table; orderJson, when given, is the cart's order, which is paid with the
        /// reservation when pay is set. The transaction ids come from the answer (0 when absent).
        /// </summary>
        public static ReservationResult NewReservation(Manager manager, StoreObject store, string name, DateTime date, short people, string notes, string orderJson, bool pay,
                                                       out long transactionId, out string shortTransactionId, out long transactionPaymentId, string phone, out string responseJson)
        {
            // The outs are set before the try so that every return path, the error paths included,
            // leaves them at 0 or null. responseJson stays set if a later step throws after the
            // request.
            transactionId = 0;
            shortTransactionId = null;
            transactionPaymentId = 0;
            responseJson = null;
            try
            {
                // ReservationID is serialized too, at 0. JObject.FromObject uses the property
                // names as JSON keys.
                JObject body = JObject.FromObject(new Reservation { StoreID = store.store.StoreID, Name = name, Date = date, People = people, Notes = notes, PhoneNumber = phone });
                // The order is embedded as a nested JSON object under Order, not as a string.
                // Malformed orderJson throws and ends as Error in the general catch.
                if (!string.IsNullOrEmpty(orderJson))
                    body["Order"] = JObject.Parse(orderJson);

                var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                // The bool is concatenated with ToString, so the query reads pay=True or
                // pay=False.
                responseJson = manager.http.postRestResponse("api/reservation/NewReservation?pay=" + pay, content);

                // A null answer is parsed as the JSON literal null, which is not a JObject, so the
                // ids keep their defaults and the result is still OK.
                if (JToken.Parse(responseJson ?? "null") is JObject response)
                {
                    // Casting through long? turns a missing or JSON-null TransactionId into 0
                    // instead of throwing.
                    transactionId = (long?)response["TransactionId"] ?? 0;
                    shortTransactionId = (string)response["ShortTransactionId"];
                    transactionPaymentId = (long?)response["TransactionPaymentId"] ?? 0;
                }
                return ReservationResult.OK;
            }
            catch (HTTPException ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.MessageException, "Reservation->NewReservation");
                try
                {
                    // The error body must be a JSON object with a numeric ErrorCode. Non-JSON or a
                    // missing key throws, and the empty catch then falls through to Error.
                    int error = (int)JObject.Parse(ex.MessageException)["ErrorCode"];
                    // Example: 400 with {"ErrorCode":2} returns ErrorStoreAllowReservations, while
                    // 400 with ErrorCode 3, or 500 with ErrorCode 1, returns Error.
                    if (ex.Code == HttpStatusCode.BadRequest && (error == (int)ReservationResult.ErrorStoreBusinessHour || error == (int)ReservationResult.ErrorStoreAllowReservations))
                        return (ReservationResult)error;
                }
                catch (Exception)
                {
                }
                return ReservationResult.Error;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Reservation->NewReservation");
                return ReservationResult.Error;
            }
        }

        /// <summary>
        /// The client's reservations, or the one with reservationId, from sinceDate on; null on failure.
        /// </summary>
        public static List<Reservation> GetReservations(Manager manager, long? reservationId = null, DateTime? sinceDate = null)
        {
            // With both arguments the path becomes ...?reservationID=7&start=…. With only
            // sinceDate, start opens the query with ? instead.
            string request = "api/reservation/GetReservations";
            if (reservationId != null)
                request += "?reservationID=" + reservationId;
            if (sinceDate != null)
                request += (reservationId != null ? "&" : "?") + "start=" + sinceDate.Value.ToString("s");
            try
            {
                // A null from Utils.Deserialize becomes an empty list, so null from this method
                // always means the request or the parsing threw.
                return Utils.Deserialize<List<Reservation>>(manager.http.getRestResponse(request)) ?? new List<Reservation>();
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Reservation->GetReservations");
                return null;
            }
        }

        /// <summary>
        /// True when the cancellation was accepted.
        /// </summary>
        public static bool CancelReservation(Manager manager, long reservationId)
        {
            try
            {
                // The answer is ignored, so any exception, HTTP or otherwise, is the only thing
                // that makes the result false.
                manager.http.postRestResponse("api/reservation/CancelReservation?reservationID=" + reservationId, null, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "Reservation->CancelReservation");
                return false;
            }
        }
    }
}
