/*
 * Runs the reservation features against the in-memory back end, one fresh manager per test, with
 * card 1000002 logged in by the constructor. Table tests trace a slot's seat budget through
 * booking, rejection, free-slot queries and cancellation. Resource tests read, move and cancel the
 * client's bookings, then confirm or cancel as the store and read its dashboard, zones and
 * resource types. The queue, chat and photo tests check numbering per zone, filtering by tag and
 * id, and that the uploaded bytes are stored under the name the profile returns.
 */
using Backend;
using RestaurantApp.Model;
using System;
using System.Linq;
using Xunit;

namespace RestaurantApp.Tests
{
    /// <summary>
    /// Table reservations, resource bookings, queues, chat and the client's photo against the
    /// back-end stand-in: store 101 takes 20 seats a slot (hourly, 12:00 to 22:00) and has the
    /// terrace zone 1 (loungers A1–A3, A3 for the store only; tables B1, B2); Bruno (5001) holds
    /// booking 1 (A1 and B1 all day, in two days) and pending booking 2 (A2 in the morning, in five).
    /// </summary>
    public class ReservationTests : BackendTests
    {
        /// <summary>
        /// Created per test by the constructor, so no booking, ticket or message carries over
        /// between tests.
        /// </summary>
        private readonly Manager Manager;

        public ReservationTests()
        {
            // Login runs before every test because the bookings, queue tickets and profile read
            // below belong to the logged-in client.
            Manager = NewManager();
            Manager.LoyaltyManager.Login("1000002", "Segredo2");
        }

        [Fact]
        public void TableReservationsTakeTheSeatsOfASlotInTheStoresHours()
        {
            // A week ahead keeps the day clear of the seeded resource bookings, which fall two and
            // five days out.
            var day = DateTime.Today.AddDays(7);
            var chiado = Manager.GetStore(101);
            // Range(12, 11) gives hours 12 to 22, so all eleven hourly slots are free for a party
            // of 2 before anything is booked.
            Assert.Equal(Enumerable.Range(12, 11).Select(h => day.AddHours(h)), Manager.GetReservationFreeSlots(101, day, day, 2));

            // Eighteen of the slot's twenty seats are taken, leaving two, which decides the next
            // asserts.
            Assert.Equal(Reservation.ReservationResult.OK, Manager.NewReservation(chiado, "Bruno Costa", day.AddHours(20), 18, "Aniversário", "934567890"));
            // Three people no longer fit at 20:00 (18 + 3 > 20), so the seat limit rejects the
            // booking.
            Assert.Equal(Reservation.ReservationResult.ErrorStoreAllowReservations, Manager.NewReservation(chiado, "Rui Matos", day.AddHours(20), 3, null, "916000111"));
            // 09:00 is before the 12:00 opening, so the hour check fails before seats are counted.
            Assert.Equal(Reservation.ReservationResult.ErrorStoreBusinessHour, Manager.NewReservation(chiado, "Rui Matos", day.AddHours(9), 2, null, "916000111"));
            // The same 20:00 slot is refused for store 102 as outside its hours, so each store's
            // own hours apply.
            Assert.Equal(Reservation.ReservationResult.ErrorStoreBusinessHour, Manager.NewReservation(Manager.GetStore(102), "Rui Matos", day.AddHours(20), 2, null, "916000111"));
            // The free-slot query uses the same seat arithmetic: 20:00 drops out for 3 people but
            // stays for 2.
            Assert.DoesNotContain(day.AddHours(20), Manager.GetReservationFreeSlots(101, day, day, 3));
            Assert.Contains(day.AddHours(20), Manager.GetReservationFreeSlots(101, day, day, 2));

            // Only the 20:00 booking exists on the day, so Single also proves the rejected
            // attempts stored nothing.
            var reservation = Manager.GetReservations(sinceDate: day).Single();
            long id = reservation.ReservationID;
            Assert.Equal(18, reservation.People);
            // sinceDate filters out the booking once the start is moved past its day.
            Assert.Empty(Manager.GetReservations(sinceDate: day.AddDays(1)));
            Assert.Equal("Aniversário", Manager.GetReservations(id).Single().Notes);
            // The second cancel of the same id returns false instead of throwing.
            Assert.True(Manager.CancelReservation(id));
            Assert.False(Manager.CancelReservation(id));
            Assert.Empty(Manager.GetReservations());
        }

        [Fact]
        public void TheClientsResourceBookingsAreReadCancelledAndMoved()
        {
            // With no date both seeded bookings come back; a date three days out leaves only
            // booking 2, five days out.
            Assert.Equal(new long[] { 1, 2 }, Manager.GetResourceReservations().Select(r => r.ResourceReservationID));
            Assert.Equal(new long[] { 2 }, Manager.GetResourceReservations(DateTime.Today.AddDays(3)).Select(r => r.ResourceReservationID));
            var booking = Manager.GetResourceReservation(1);
            // Booking 1's total of 36.5 splits as 16.5 for the A1 detail and 20.0 for B1, as the
            // total after cancelling detail 2 shows below.
            Assert.Equal((36.5, DateTime.Today.AddDays(2)), (booking.Total, booking.MinDateObj));
            Assert.Equal(new[] { ("A1", "Dia inteiro"), ("B1", "Dia inteiro") }, booking.Details.Select(d => (d.MatrixLabel, d.PeriodName)));
            Assert.Null(Manager.GetResourceReservation(99));

            var detail = Manager.GetReservationDetail(1);
            // The detail's 16.5 is the lounger's all-day price of 14 plus the 2.5 towel extra.
            Assert.Equal(("Espreguiçadeira", "Toalha", 2.5m), (detail.ResourceName, detail.Extras.Single().Name, detail.Extras.Single().Value));
            // Moving detail 1 to cell 21 is refused while cell 12 is accepted, and the new cell is
            // stored.
            Assert.False(Manager.ChangeResourceReservationDetail(1, 21));
            Assert.True(Manager.ChangeResourceReservationDetail(1, 12));
            Assert.Equal(12, Manager.GetReservationDetail(1).ResourceMatrixID);
            // Cancelling detail 2 lowers the booking total from 36.5 to 16.5; a second cancel
            // returns false.
            Assert.True(Manager.CancelResourceReservationDetail(2));
            Assert.False(Manager.CancelResourceReservationDetail(2));
            Assert.Equal(16.5, Manager.GetResourceReservation(1).Total);
        }

        [Fact]
        public void TheStoreConfirmsBookingsAndReadsItsZonesTypesAndOccupation()
        {
            var chiado = Manager.GetStore(101);
            var inFive = DateTime.Today.AddDays(5);
            // Booking 2 is the only pending booking for store 101, zone 1, five days out; once
            // confirmed it leaves the pending list.
            Assert.Single(ResourceReservation.GetPendingReservations(Manager, inFive, 101, 1));
            Assert.True(ResourceReservation.ConfirmResourceReservation(Manager, 2));
            Assert.False(ResourceReservation.ConfirmResourceReservation(Manager, 2));
            Assert.Empty(ResourceReservation.GetPendingReservations(Manager, inFive, 101, 1));
            // Cancelling as the store also works only once.
            Assert.True(ResourceReservation.CancelResourceReservation(Manager, 2));
            Assert.False(ResourceReservation.CancelResourceReservation(Manager, 2));

            var inTwo = DateTime.Today.AddDays(2);
            // The dashboard for zone 1 two days out bills booking 1's 36.5; its two detail rows
            // have stocks of 3 and 2.
            var dashboard = ResourceReservation.GetDashboard(Manager, 1, inTwo, inTwo);
            Assert.Equal((36.5, 40.0), (dashboard.BilledAmount, dashboard.TotalOccupationIndex));
            Assert.Equal(new[] { (3, 1.0), (2, 4.0) }, dashboard.Details.Select(d => (d.Stock, d.SoldSeats)));
            // An unknown zone gives null rather than an empty dashboard.
            Assert.Null(ResourceReservation.GetDashboard(Manager, 9, inTwo, inTwo));

            // Period 3 is picked from the first resource type and passed as the period the zone
            // grid is built for.
            var allDay = ResourceType.Get(Manager, 101, null).First().ResourcesPeriod.Single(p => p.ResourcePeriodID == 3);
            var zone = ResourceZone.Get(Manager, 101, inTwo, inTwo, allDay).Single();
            Assert.Equal("Terraço", zone.Name);
            // Cells 12 and 22 are offered in the client's grid; the null cells at 11, 13 and 21
            // are not offered on that day.
            Assert.Equal(new long?[] { null, 12, null, null, 22 }, new[] { zone.Matrix[0, 0], zone.Matrix[0, 1], zone.Matrix[0, 2], zone.Matrix[1, 0], zone.Matrix[1, 1] }.Select(c => c?.ResourceMatrixID));
            // With forStoreOnly the list gains cell 13, which the client view leaves out.
            Assert.Equal(new long[] { 12, 13, 22 }, ResourceZone.Get(Manager, 101, inTwo, inTwo, forStoreOnly: true).Single().MatrixList.Select(c => c.ResourceMatrixID));
            var lounger = ResourceType.Get(Manager, 101, null, allDay).First();
            // Filtering by the lounger type and the month keeps only its cells 11 and 12, leaving
            // out 13 and the tables.
            Assert.Equal(new long[] { 11, 12 }, ResourceZone.Get(Manager, 101, allDay, lounger, DateTime.Today.AddDays(2).Month).Single().MatrixList.Select(c => c.ResourceMatrixID));
            // Passing the period to ResourceType.Get marks it Selected, so its price of 14 can be
            // read without searching by id.
            Assert.Equal(14m, lounger.ResourcesPeriod.Single(p => p.Selected).Price);
            Assert.Equal(new[] { "recursos/espreguicadeira.jpg" }, lounger.Images);
            Assert.Equal(new long[] { 1 }, lounger.ExtraAllowed.Select(x => x.ResourceTypeExtraID));
            // An unknown zone id gives a null matrix.
            Assert.Null(ResourceMatrix.Get(Manager, 101, new ResourceZone() { ResourceZoneID = 9 }, inTwo, inTwo, false));
        }

        [Fact]
        public void QueueTicketsRisePerZoneAndCountThePeople()
        {
            // The second argument is a language id; 2 returns the same zones with other names.
            Assert.Equal(new[] { "Balcão", "Mesas" }, Manager.GetQueueZones(101).Select(z => z.Name));
            Assert.Equal(new[] { "Counter", "Tables" }, Manager.GetQueueZones(101, 2).Select(z => z.Name));

            // Numbers run per zone: zone 1 gives 1 then 2, and zone 2 starts again at 1.
            Assert.Equal(1, Manager.TakeQueueTicket(1, 2).Number);
            var ticket = Manager.TakeQueueTicket(1);
            Assert.Equal(2, ticket.Number);
            // The zone-2 ticket is stored with its zone's store, 101.
            Assert.Equal((1, 101L), (Manager.TakeQueueTicket(2, 4).Number, Server.Middleware.QueueTickets.Last().StoreID));
            // An unknown zone gets no ticket.
            Assert.Null(Manager.TakeQueueTicket(9));

            // Tickets are listed by store in the order taken, and store 102 has none.
            Assert.Equal(new[] { 1, 2, 1 }, Manager.GetQueueTickets(101).Select(t => t.Number));
            Assert.Empty(Manager.GetQueueTickets(102));
            Assert.Equal(2, Manager.GetQueueTicket(ticket.TicketID).Number);
            Assert.Null(Manager.GetQueueTicket(99));
            // The party sizes sum to 6 = 2 + 0 + 4, so the ticket taken without a count adds no
            // people.
            Assert.Equal(6, Server.Middleware.QueueTickets.Sum(t => t.Persons));
        }

        [Fact]
        public void ChatMessagesByTagAndThePhotoTheProfileHolds()
        {
            Assert.True(Manager.SendChatMessage(new ChatMessage() { Tags = "reserva", ExternalId = 1, Message = "Podemos levar um cão?" }));
            Assert.True(Manager.SendChatMessage(new ChatMessage() { Tags = "encomenda", ExternalId = 1, Message = "Sem cebola, por favor." }));
            // An empty message is refused.
            Assert.False(Manager.SendChatMessage(new ChatMessage() { Tags = "reserva", ExternalId = 1, Message = "" }));
            // Messages are filtered by both tag and external id, so only the reservation-tagged
            // one for id 1 returns.
            Assert.Equal(new[] { "Podemos levar um cão?" }, Manager.GetChatMessages("reserva", 1).Select(m => m.Message));
            Assert.Empty(Manager.GetChatMessages("reserva", 2));

            var photo = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
            // The profile is read once before the upload; the read after it returns the image name
            // the upload stored.
            Manager.GetUserProfile();
            Assert.True(Manager.UploadUserPhoto(photo));
            var name = Manager.GetUserProfile().Image;
            // The stored bytes under that name equal the uploaded array.
            Assert.Equal(photo, Server.Middleware.Photos[name]);
            // An empty byte array is refused.
            Assert.False(Manager.UploadUserPhoto(new byte[0]));
        }
    }
}
