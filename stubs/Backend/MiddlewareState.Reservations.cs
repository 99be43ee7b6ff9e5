// Stand-in for the booking middleware's reservations: table reservations of the stores that take
// them (seats per slot of the store's hours), and bookings of the resources of a store's zone (each
// a cell of the zone's grid, of a resource type, booked for a period of a day). Resource bookings
// are seeded (their days counted from today) and kept in memory with what the requests change.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend
{
    public partial class MiddlewareState
    {
        /// <summary>
        /// States of a reservation and of a booked resource.
        /// </summary>
        public const int Pending = 1, Confirmed = 2, Canceled = 3;

        public class TableReservation
        {
            public long ReservationID { get; set; }
            public long? ClientID { get; set; }
            public long StoreID { get; set; }
            public string Name { get; set; }
            public DateTime Date { get; set; }
            public short People { get; set; }
            public string Notes { get; set; }
            public string PhoneNumber { get; set; }
            public int StatusID { get; set; } = Confirmed;
            public long? TransactionId { get; set; }
        }

        /// <summary>
        /// Per store that takes reservations: its Seats and the SlotMinutes between slots.
        /// </summary>
        public List<JObject> ReservationSettings { get; set; } = new List<JObject>();
        public List<TableReservation> Reservations { get; set; } = new List<TableReservation>();
        /// <summary>
        /// The cells of the zones: ResourceMatrixID, ResourceZoneID, ResourceTypeID, Row, Column,
        /// Label and StoreOnly (offered only to the store's own staff).
        /// </summary>
        public List<JObject> Resources { get; set; } = new List<JObject>();
        public List<JObject> ResourceExtras { get; set; } = new List<JObject>();
        /// <summary>
        /// Bookings with their Details (a cell, a period, a Day counted from today, a value, extras).
        /// </summary>
        public List<JObject> ResourceReservations { get; set; } = new List<JObject>();

        /// <summary>
        /// The seats booked at that moment of the store.
        /// </summary>
        private int Booked(long storeId, DateTime moment)
        {
            return Reservations.Where(r => r.StoreID == storeId && r.Date == moment && r.StatusID != Canceled).Sum(r => r.People);
        }

        /// <summary>
        /// The slots from startDate to endDate (whole days) in the store's hours, a slot every
        /// SlotMinutes until an hour before closing, still to come and with room for the people.
        /// </summary>
        public IEnumerable<DateTime> FreeSlots(long storeId, DateTime startDate, DateTime endDate, int people)
        {
            var settings = OfStore(ReservationSettings, storeId).FirstOrDefault();
            if (settings == null)
                yield break;
            for (var day = startDate.Date; day <= endDate.Date; day = day.AddDays(1))
            {
                foreach (var hours in Store(storeId)["BusinessHours"].Where(h => (int)h["DayOfWeek"] == (int)day.DayOfWeek))
                {
                    TimeSpan close = TimeSpan.Parse((string)hours["ClosingTime"]);
                    for (var slot = TimeSpan.Parse((string)hours["OpeningTime"]); slot <= close - TimeSpan.FromHours(1); slot += TimeSpan.FromMinutes((int)settings["SlotMinutes"]))
                    {
                        if (day + slot > DateTime.Now && Booked(storeId, day + slot) + people <= (int)settings["Seats"])
                            yield return day + slot;
                    }
                }
            }
        }

        /// <summary>
        /// The ErrorCode refusing a reservation (ErrorStoreBusinessHour when the store is closed then
        /// or takes no reservations; ErrorStoreAllowReservations when the slot is full), or 0.
        /// </summary>
        public int RefuseReservation(long storeId, DateTime date, int people)
        {
            var settings = OfStore(ReservationSettings, storeId).FirstOrDefault();
            if (settings == null || !FreeSlots(storeId, date, date, 0).Contains(date))
                return 1;
            return Booked(storeId, date) + people > (int)settings["Seats"] ? 2 : 0;
        }

        private IEnumerable<JObject> Details(JObject reservation) => reservation["Details"].Cast<JObject>();

        /// <summary>
        /// The day of a booked detail (its Day counted from today).
        /// </summary>
        public static DateTime DayOf(JToken detail) => DateTime.Today.AddDays((int)detail["Day"]);

        /// <summary>
        /// The booked detail of a cell that overlaps the period on that day, if any.
        /// </summary>
        private JObject Occupied(long cellId, DateTime day, JObject period, JObject store)
        {
            TimeSpan start = TimeSpan.Parse((string)period["StartingTime"]), end = TimeSpan.Parse((string)period["EndingTime"]);
            return ResourceReservations.SelectMany(Details).FirstOrDefault(d => (long)d["ResourceMatrixID"] == cellId && (int)d["StatusID"] != Canceled && DayOf(d) == day.Date &&
                store["ResourcesPeriod"].Where(p => (long)p["ResourcePeriodID"] == (long)d["ResourcePeriodID"])
                    .Any(p => TimeSpan.Parse((string)p["StartingTime"]) < end && start < TimeSpan.Parse((string)p["EndingTime"])));
        }

        public JObject Period(JObject store, long periodId) => store["ResourcesPeriod"].Cast<JObject>().FirstOrDefault(p => (long)p["ResourcePeriodID"] == periodId);

        /// <summary>
        /// The zone's cells (the client's ResourceMatrix) free on every day from start to end for the
        /// period (a full day when none is given); store-only cells only for the store itself.
        /// </summary>
        public IEnumerable<JObject> FreeCells(JObject store, long zoneId, DateTime start, DateTime end, long? periodId, bool forStoreOnly)
        {
            var period = periodId == null ? new JObject() { ["StartingTime"] = "00:00", ["EndingTime"] = "23:59" } : Period(store, periodId.Value);
            return Resources.Where(c => (long)c["ResourceZoneID"] == zoneId && (forStoreOnly || (bool?)c["StoreOnly"] != true))
                .Where(c => Enumerable.Range(0, (end.Date - start.Date).Days + 1).All(n => Occupied((long)c["ResourceMatrixID"], start.Date.AddDays(n), period, store) == null));
        }

        /// <summary>
        /// A booking as the client's ResourceReservation, its details with their cell, period and type.
        /// </summary>
        public object ResourceReservation(JObject reservation)
        {
            var store = Store((long)reservation["StoreID"]);
            var details = Details(reservation).Select(d => Detail(d, reservation, store)).ToList();
            var days = Details(reservation).Select(DayOf).DefaultIfEmpty(DateTime.Today).ToList();
            return new
            {
                ResourceReservationID = (long)reservation["ResourceReservationID"],
                MinDate = days.Min().ToString("s"),
                MaxDate = days.Max().ToString("s"),
                Total = Details(reservation).Where(d => (int)d["StatusID"] != Canceled).Sum(d => (decimal)d["Value"]),
                StoreID = (long)reservation["StoreID"],
                StoreName = (string)store["entity"]["Name"],
                StatusID = (int)reservation["StatusID"],
                Details = details
            };
        }

        /// <summary>
        /// A booked detail with its cell's label and zone, its period and its type (the client's
        /// ResourceReservationDetail and NewReservationDetail), and its extras.
        /// </summary>
        public JObject Detail(JObject detail, JObject reservation, JObject store)
        {
            var cell = Resources.First(c => (long)c["ResourceMatrixID"] == (long)detail["ResourceMatrixID"]);
            var period = Period(store, (long)detail["ResourcePeriodID"]);
            var type = store["ResourcesType"].First(t => (long)t["ResourceTypeID"] == (long)cell["ResourceTypeID"]);
            var day = DayOf(detail);
            return JObject.FromObject(new
            {
                ResourceReservationDetailID = (long)detail["ResourceReservationDetailID"],
                ResourceReservationID = (long)reservation["ResourceReservationID"],
                ResourceMatrixID = (long)cell["ResourceMatrixID"],
                ResourceZoneID = (long)cell["ResourceZoneID"],
                ResourcePeriodID = (long)period["ResourcePeriodID"],
                StartingDateTime = (day + TimeSpan.Parse((string)period["StartingTime"])).ToString("s"),
                EndingDateTime = (day + TimeSpan.Parse((string)period["EndingTime"])).ToString("s"),
                Date = day.ToString("s"),
                StatusID = (int)detail["StatusID"],
                Value = (decimal)detail["Value"],
                MatrixLabel = (string)cell["Label"],
                PeriodName = (string)period["Name"],
                ResourceTypeID = (long)type["ResourceTypeID"],
                ResourceTypeName = (string)type["Name"],
                ResourceName = (string)type["Name"],
                Type = (int)type["Type"],
                ClientName = (string)reservation["Name"],
                Name = (string)reservation["Name"],
                PhoneNumber = (string)reservation["PhoneNumber"],
                StoreName = (string)store["entity"]["Name"],
                Extras = detail["Extras"].Select(e => new
                {
                    ResourceReservationDetailID = (long)detail["ResourceReservationDetailID"],
                    ResourceTypeID = (long)e["ResourceTypeID"],
                    Quantity = (int)e["Quantity"],
                    Value = (int)e["Quantity"] * ((decimal?)ResourceExtras.FirstOrDefault(x => (long)x["ResourceTypeID"] == (long)e["ResourceTypeID"])?["Price"] ?? 0),
                    Name = (string)ResourceExtras.FirstOrDefault(x => (long)x["ResourceTypeID"] == (long)e["ResourceTypeID"])?["Name"]
                })
            });
        }

        /// <summary>
        /// The detail of that id with its booking.
        /// </summary>
        public (JObject Detail, JObject Reservation) FindDetail(long detailId)
        {
            var reservation = ResourceReservations.FirstOrDefault(r => Details(r).Any(d => (long)d["ResourceReservationDetailID"] == detailId));
            return (reservation == null ? null : Details(reservation).First(d => (long)d["ResourceReservationDetailID"] == detailId), reservation);
        }

        /// <summary>
        /// Moves a booked detail to another free cell of the same type; false when the cell is of
        /// another type or taken then.
        /// </summary>
        public bool MoveDetail(JObject detail, JObject reservation, long cellId)
        {
            var store = Store((long)reservation["StoreID"]);
            var from = Resources.First(c => (long)c["ResourceMatrixID"] == (long)detail["ResourceMatrixID"]);
            var to = Resources.FirstOrDefault(c => (long)c["ResourceMatrixID"] == cellId);
            if (to == null || (long)to["ResourceTypeID"] != (long)from["ResourceTypeID"] || Occupied(cellId, DayOf(detail), Period(store, (long)detail["ResourcePeriodID"]), store) != null)
                return false;
            detail["ResourceMatrixID"] = cellId;
            return true;
        }

        /// <summary>
        /// The zone's occupation from start to end (the client's ResourceDashboard): per resource
        /// type its cells, seats, booked cell-days, their value and the share of the days booked.
        /// </summary>
        public object Dashboard(long zoneId, DateTime start, DateTime end)
        {
            var zone = Stores.SelectMany(s => s["ResourcesZone"] ?? new JArray()).FirstOrDefault(z => (long)z["ResourceZoneID"] == zoneId);
            if (zone == null)
                return null;
            var store = Store((long)zone["StoreID"]);
            int days = (end.Date - start.Date).Days + 1;
            var booked = ResourceReservations.SelectMany(Details).Where(d => (int)d["StatusID"] != Canceled && DayOf(d) >= start.Date && DayOf(d) <= end.Date).ToList();
            var details = store["ResourcesType"].Select(t =>
            {
                var cells = Resources.Where(c => (long)c["ResourceZoneID"] == zoneId && (long)c["ResourceTypeID"] == (long)t["ResourceTypeID"]).Select(c => (long)c["ResourceMatrixID"]).ToList();
                var sold = booked.Where(d => cells.Contains((long)d["ResourceMatrixID"])).ToList();
                decimal dayPrice = store["StoreResourcesType"].Where(p => (long)p["ResourceTypeID"] == (long)t["ResourceTypeID"]).Select(p => (decimal)p["Price"]).DefaultIfEmpty(0).Max();
                return new
                {
                    ResourceTypeId = (long)t["ResourceTypeID"],
                    Name = (string)t["Name"],
                    TotalOfSeats = cells.Count * ((int?)t["Capacity"] ?? 1),
                    MaxValue = cells.Count * days * dayPrice,
                    Stock = cells.Count,
                    SoldSeats = sold.Count * ((int?)t["Capacity"] ?? 1),
                    SoldValue = sold.Sum(d => (decimal)d["Value"]),
                    OcupationPercent = cells.Count == 0 ? 0 : Math.Round(100m * sold.Count / (cells.Count * days), 1)
                };
            }).ToList();
            decimal maxValue = details.Sum(d => d.MaxValue), billed = details.Sum(d => d.SoldValue);
            int cellDays = details.Sum(d => d.Stock) * days;
            int soldCells = booked.Count(d => Resources.Any(c => (long)c["ResourceZoneID"] == zoneId && (long)c["ResourceMatrixID"] == (long)d["ResourceMatrixID"]));
            return new
            {
                TotalOccupationIndex = cellDays == 0 ? 0 : Math.Round(100m * soldCells / cellDays, 1),
                BilledAmountIndex = maxValue == 0 ? 0 : Math.Round(100 * billed / maxValue, 1),
                BilledAmount = billed,
                Details = details,
                PaymentMethods = new object[0]
            };
        }
    }
}
