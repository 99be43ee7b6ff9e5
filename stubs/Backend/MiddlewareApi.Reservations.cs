// Stand-in for the booking middleware's reservation paths: table reservations (api/reservation/...)
// and resource bookings (api/resource/...), answered from MiddlewareState. A reservation is refused
// with the ErrorCode the client maps (1: the store is closed then or takes no reservations, 2: the
// slot is full); a booking or detail that is not pending (or not booked) answers 400.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using static Backend.MiddlewareState;

namespace Backend
{
    public static partial class MiddlewareApi
    {
        private static void MapReservations(WebApplication app, MiddlewareState state)
        {
            DateTime Date(HttpRequest r, string name) => DateTime.Parse(r.Query[name], CultureInfo.InvariantCulture);
            JObject Booking(HttpRequest r) => state.ResourceReservations.FirstOrDefault(b => (long)b["ResourceReservationID"] == Id(r, "resourceReservationID"));
            // A change of state from one of the states allowed, else 400.
            IResult SetStatus(JToken item, int status, params int[] from)
            {
                if (item == null || !from.Contains((int)item["StatusID"]))
                    return Error(InvalidData);
                item["StatusID"] = status;
                return BackendServer.Json(true);
            }
            // A booking's change of state, its details in those states changing with it.
            IResult SetBooking(JObject booking, int status, params int[] from)
            {
                if (booking != null && from.Contains((int)booking["StatusID"]))
                {
                    foreach (var detail in booking["Details"].Where(d => from.Contains((int)d["StatusID"])))
                        detail["StatusID"] = status;
                }
                return SetStatus(booking, status, from);
            }

            // Table reservations
            app.MapGet("api/reservation/GetFreeSlots", (HttpRequest r) => App(state, r, () => state.Store(Id(r, "storeID")) == null ? Results.NotFound()
                : BackendServer.Json(state.FreeSlots(Id(r, "storeID"), Date(r, "startDate"), Date(r, "endDate"), (int)Id(r, "peopleToAdd")).Select(d => d.ToString("s")))));
            app.MapPost("api/reservation/NewReservation", async (HttpRequest r) =>
            {
                var body = await Body<JObject>(r);
                return App(state, r, () =>
                {
                    var reservation = body?.ToObject<TableReservation>();
                    if (reservation == null || state.Store(reservation.StoreID) == null || reservation.People <= 0)
                        return Error(InvalidData);
                    int refusal = state.RefuseReservation(reservation.StoreID, reservation.Date, reservation.People);
                    if (refusal != 0)
                        return Error(refusal);
                    // An order sent with the reservation is kept, and paid when asked.
                    Order order = null;
                    Payment payment = null;
                    if (body["Order"] is JObject cart)
                    {
                        order = state.Price(cart, state.ClientOfToken(V(r.Headers["AccessToken"]))?.ClientID, out int error);
                        if (order == null)
                            return Error(error);
                        state.Keep(order, Ordered);
                        payment = bool.TryParse(r.Query["pay"], out bool pay) && pay ? state.Pay(order, (int?)cart["PaymentCode"] ?? 0, (string)cart["Token"]) : null;
                    }
                    reservation.ReservationID = state.Reservations.Select(x => x.ReservationID).DefaultIfEmpty(0).Max() + 1;
                    reservation.ClientID = state.ClientOfToken(V(r.Headers["AccessToken"]))?.ClientID;
                    reservation.TransactionId = order?.TransactionId;
                    state.Reservations.Add(reservation);
                    return BackendServer.Json(new { reservation.ReservationID, order?.TransactionId, order?.ShortTransactionId, payment?.TransactionPaymentId });
                });
            });
            app.MapGet("api/reservation/GetReservations", (HttpRequest r) => Client(state, r, c =>
                BackendServer.Json(state.Reservations.Where(x => x.ClientID == c.ClientID && x.StatusID != Canceled &&
                    (V(r.Query["reservationID"]) == null || x.ReservationID == Id(r, "reservationID")) &&
                    (V(r.Query["start"]) == null || x.Date >= Date(r, "start"))).OrderBy(x => x.Date))));
            app.MapPost("api/reservation/CancelReservation", (HttpRequest r) => Client(state, r, c =>
            {
                var reservation = state.Reservations.FirstOrDefault(x => x.ReservationID == Id(r, "reservationID") && x.ClientID == c.ClientID && x.StatusID != Canceled);
                if (reservation == null)
                    return Error(InvalidData);
                reservation.StatusID = Canceled;
                return BackendServer.Json(true);
            }));

            // Resource bookings of the client
            app.MapGet("api/resource/GetClientReservations", (HttpRequest r) => Client(state, r, c =>
                BackendServer.Json(state.ResourceReservations.Where(b => (long)b["ClientID"] == c.ClientID &&
                    (V(r.Query["start"]) == null || b["Details"].Select(MiddlewareState.DayOf).DefaultIfEmpty(DateTime.Today).Max() >= Date(r, "start"))).Select(state.ResourceReservation))));
            app.MapGet("api/resource/GetReservation", (HttpRequest r) => Client(state, r, c =>
                BackendServer.Json(state.ResourceReservations.Where(b => (long)b["ResourceReservationID"] == Id(r, "resourceReservationID") && (long)b["ClientID"] == c.ClientID).Select(state.ResourceReservation))));
            app.MapGet("api/resource/GetReservationDetail", (HttpRequest r) => App(state, r, () =>
            {
                var (detail, booking) = state.FindDetail(Id(r, "resourceReservationDetailID"));
                return detail == null ? Results.NotFound() : BackendServer.Json(state.Detail(detail, booking, state.Store((long)booking["StoreID"])));
            }));
            app.MapPost("api/resource/CancelResourceReservationDetail", (HttpRequest r) => App(state, r, () =>
                SetStatus(state.FindDetail(Id(r, "resourceReservationDetailID")).Detail, Canceled, Pending, Confirmed)));
            app.MapPost("api/resource/ChangeResourceReservationDetail", (HttpRequest r) => App(state, r, () =>
            {
                var (detail, booking) = state.FindDetail(Id(r, "resourceReservationDetailID"));
                return detail != null && (int)detail["StatusID"] != Canceled && state.MoveDetail(detail, booking, Id(r, "resourceMatrixId")) ? BackendServer.Json(true) : Error(InvalidData);
            }));

            // Resource bookings of the store
            app.MapGet("api/resource/GetPendingReservations", (HttpRequest r) => App(state, r, () =>
            {
                var day = Date(r, "date").Date;
                var zoneCells = state.Resources.Where(c => (long)c["ResourceZoneID"] == Id(r, "zoneId")).Select(c => (long)c["ResourceMatrixID"]).ToList();
                return BackendServer.Json(state.ResourceReservations.Where(b => (long)b["StoreID"] == Id(r, "storeId") && (int)b["StatusID"] == Pending &&
                    b["Details"].Any(d => zoneCells.Contains((long)d["ResourceMatrixID"]) && MiddlewareState.DayOf(d) == day)).Select(state.ResourceReservation));
            }));
            app.MapPost("api/resource/ConfirmResourceReservation", (HttpRequest r) => App(state, r, () =>
                SetBooking(Booking(r), Confirmed, Pending)));
            app.MapPost("api/resource/CancelResourceReservation", (HttpRequest r) => App(state, r, () =>
                SetBooking(Booking(r), Canceled, Pending, Confirmed)));
            app.MapGet("api/resource/GetReservationsDashboard", (HttpRequest r) => App(state, r, () =>
                state.Dashboard(Id(r, "zoneId"), Date(r, "start"), Date(r, "end")) is object dashboard ? BackendServer.Json(dashboard) : Results.NotFound()));
            app.MapGet("api/resource/GetResourceMatrix", (HttpRequest r) => App(state, r, () =>
            {
                var store = state.Store(Id(r, "storeId"));
                if (store == null || !(store["ResourcesZone"] ?? new JArray()).Any(z => (long)z["ResourceZoneID"] == Id(r, "zoneId")))
                    return Results.NotFound();
                return BackendServer.Json(state.FreeCells(store, Id(r, "zoneId"), Date(r, "start"), Date(r, "end"), V(r.Query["periodId"]) == null ? null : Id(r, "periodId"),
                    Flag(r, "forStoreOnly")));
            }));
            app.MapGet("api/resource/GetResourceMatrixByMonth", (HttpRequest r) => App(state, r, () =>
            {
                // The cells of the type free on some day left in that month for the period.
                var store = state.Store(Id(r, "storeId"));
                int month = (int)Id(r, "month");
                if (store == null || month < 1 || month > 12 || state.Period(store, Id(r, "periodId")) == null)
                    return Results.NotFound();
                var first = new DateTime(DateTime.Today.Year + (month < DateTime.Today.Month ? 1 : 0), month, 1);
                var days = Enumerable.Range(0, DateTime.DaysInMonth(first.Year, month)).Select(n => first.AddDays(n)).Where(d => d >= DateTime.Today);
                return BackendServer.Json(state.Resources.Where(c => (long)c["ResourceZoneID"] == Id(r, "zoneId") && (long)c["ResourceTypeID"] == Id(r, "resourceTypeId") && (bool?)c["StoreOnly"] != true)
                    .Where(c => days.Any(d => state.FreeCells(store, Id(r, "zoneId"), d, d, Id(r, "periodId"), false).Contains(c))));
            }));
            app.MapGet("api/resource/GetResourceExtras", (HttpRequest r) => App(state, r, () =>
                BackendServer.Json(MiddlewareState.OfStore(state.ResourceExtras, Id(r, "storeId")).Where(x => (long)x["ResourceTypeID"] == Id(r, "resourceTypeId")))));
        }
    }
}
